/*
 * Carries a string id and name, three integer status values and two double readings as unchecked
 * settable properties.
 */
namespace ServiceByPassSIV4Local.Utils.Models
{
    class VLink
    {
        public int st_online { get; set; }
        public int st_legado { get; set; }
        public double bus_v { get; set; }
        public double bus_i { get; set; }
        public int cycle { get; set; }
        public string name { get; set; }
        public string id_sn { get; set; }
    }
}
