/*
 * Reads file content from two SQL Server databases. GetExternalId maps a file-table row id to its
 * GED id through the webfeelHC connection. GetFileData passes that id to a GED stored procedure
 * and returns the image bytes from the first row. Each method throws when its connection string is
 * not configured.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Zenmevo.PrestadoresAPI.Services
{
    public class GEDService
    {
        private readonly string _connectionString;

        public GEDService()
        {
            // This is read once per instance, and a missing entry leaves it null; the error is
            // raised only when GetFileData runs.
            _connectionString = ConfigurationManager.ConnectionStrings["GED"]?.ConnectionString;
        }

        public byte[] GetFileData(int externalId)
        {
            if (string.IsNullOrEmpty(_connectionString))
                throw new Exception("No se ha configurado el connection string de GED");

            using (SqlConnection con = new SqlConnection(_connectionString))
            {
                SqlCommand cmd = new SqlCommand("GED.[dbo].[sp_s_GED_DocumentoImagem]", con);
                cmd.CommandType = CommandType.StoredProcedure;
                // Only the document id filters the procedure, while the image id and timestamp are
                // sent as SQL NULL.
                cmd.Parameters.Add("@id_DocumentoImagem", SqlDbType.Decimal).Value = DBNull.Value;
                cmd.Parameters.Add("@id_Documento", SqlDbType.Decimal).Value = externalId;
                cmd.Parameters.Add("@dh_DocumentoImagem", SqlDbType.DateTime).Value = DBNull.Value;

                DataTable dt = new DataTable();
                SqlDataAdapter da = new SqlDataAdapter();
                con.Open();
                da.SelectCommand = cmd;
                da.Fill(dt);

                // Only the first row's image column is used, so a document with several images
                // yields just the first.
                if (dt.Rows.Count == 0)
                    throw new Exception("No se encontró el documento en GED");

                return (byte[])dt.Rows[0]["im_DocumentoImagem"];
            }
        }

        public static int? GetExternalId(int dbid)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["webfeelHC"]?.ConnectionString;
            if (string.IsNullOrEmpty(connectionString))
                throw new Exception("No se ha configurado el connection string de webfeelHC");

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT ExternalId FROM tblFiles WHERE id = @id", con);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = dbid;
                con.Open();
                object result = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the column is
                // empty. Both map to null, which FilesService turns into an error.
                if (result == null || result == DBNull.Value) return null;
                return Convert.ToInt32(result);
            }
        }
    }
}
