/*
 * Holds one role row as public fields: name and notes.
 */
namespace STEM2006
{
    public class Trole
    {
        public string rname;
        public string notes;
    }
}
