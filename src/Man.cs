/*
 * A client entry whose ToString returns only its name, so any text rendering of it shows just the
 * name.
 */
namespace QuabeDor
{
    public class Man
    {
        public long key { get; set; }
        public string status { get; set; }
        public string icon { get; set; }
        public string name { get; set; }
        public string bgcolor { get; set; }
        public override string ToString()
        {
            return this.name;
        }
    }
}
