/*
 * A log entry serialized with MessagePack as an array: each property is written at the position
 * given by its Key, so changing or reusing a key number breaks reading of data written with the
 * old layout.
 */
using MessagePack;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using System;

namespace IXRIVIA.Core.Models
{
    [MessagePackObject]
    public class LogItem
    {
        [Key(0)]
        public string id { get; set; }
        [Key(1)]
        public string level { get; set; }
        [Key(2)]
        public string message { get; set; }
        [Key(3)]
        public string code { get; set; }
        [Key(4)]
        public string data { get; set; }
        [Key(5)]
        public string category { get; set; }
        [Key(6)]
        public string subcategory { get; set; }
        [Key(7)]
        public long time { get; set; }
        [Key(8)]
        public String Priority { get; set; }
    }
}
