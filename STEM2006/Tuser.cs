/*
 * Holds one user row as text, as DatabaseClass's user lookups fill it.
 */
namespace STEM2006
{
    public class Tuser
    {
        public string username { get; set; }
        public string password { get; set; }
        public string userlevel { get; set; }
        public string usercode { get; set; }
        public string utcode { get; set; }
        public string utname { get; set; }

    }
}
