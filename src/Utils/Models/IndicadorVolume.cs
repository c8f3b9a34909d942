/*
 * Carries a string id and four integer status values as settable properties, with no validation.
 */
namespace ServiceByPassSIV4Local.Utils.Models
{
    public class IndicadorVolume
    {
        public string id_sn { get; set; }
        public int st_online { get; set; }
        public int st_erro { get; set; }
        public int st_lvel { get; set; }
        public int st_volu { get; set; }

        
    }
}
