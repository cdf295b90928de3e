/*
 * Holds one log row: user name, message text and timestamp.
 */
using System;

namespace STEM2006
{
    public class Tlogs
    {
        public string username { get; set; }
        public string loginfo { get; set; }
        public DateTime dateTime { get; set; }

    }
}
