/*
 * Holds one code and info pair read from the encrypt table.
 */
namespace STEM2006
{
    public class Tencrypt
    {
        public string code { get; set; }
        public string info { get; set; }

    }
}
