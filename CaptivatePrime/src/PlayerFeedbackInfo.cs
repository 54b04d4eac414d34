/*
 * Stores player feedback for a course as a SQLite-net row keyed by id; the parameterless
 * constructor lets SQLite-net create instances when it reads rows.
 */
using SQLite;
using System;

namespace CaptivatePrime
{
    public class PlayerFeedbackInfo
    {
        [PrimaryKey]
        public String id { get; set; }

        public String courseId { get; set; }

        public int rating { get; set; }
        public String lastPlayedModuleid { get; set; }
        public DateTime time { get; set; }

        public bool maybelater { get; set; }

        public bool rated { get; set; }

        public PlayerFeedbackInfo() { }        
    }
}
