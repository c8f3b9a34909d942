/*
 * Carries a string id and two integer status values, unvalidated.
 */
namespace ServiceByPassSIV4Local.Utils.Models
{
    class SensorVazamento
    {
        public string id_sn { get; set; }
        public int st_online { get; set; }
        public int st_drywet { get; set; }
    }
}
