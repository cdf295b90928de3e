/*
 * Holds one distinct calendar day found in the logs table.
 */
using System;

namespace STEM2006
{
    public class Tlogdt
    {
        public DateTime dateTime { get; set; }
    }
}
