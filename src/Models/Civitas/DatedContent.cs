/*
 * Pairs a timestamp with an untyped payload, so Content may hold any object.
 */
using Zenmevo.Webfeel.Models.General;
using System;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class DatedContent
    {
        public DateTime TimeStamp { get; set; }

        public object Content { get; set; }      
    }
}
