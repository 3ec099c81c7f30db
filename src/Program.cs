using System;
using System.Configuration;
using System.Threading;
using Microsoft.Owin.Hosting;

namespace Zenmevo.PrestadoresAPI
{
    /// <summary>Arranque fuera de IIS: sirve la API con el host OWIN en la URL de la configuración (ApiUrl) hasta que se detenga.</summary>
    public static class Program
    {
        public static void Main()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            string url = ConfigurationManager.AppSettings["ApiUrl"];
            using (WebApp.Start<Startup>(url))
            {
                Console.WriteLine("PrestadoresAPI escuchando en " + url);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
