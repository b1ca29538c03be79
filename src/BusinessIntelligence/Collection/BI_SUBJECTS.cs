/*
 * Assigns each business-intelligence subject a fixed integer code, grouped into the ranges 1–5,
 * 100–111 and 1000–1180.
 */
namespace BusinessIntelligence.Collection
{
    public enum BI_SUBJECTS
    {
        /// <summary>
        /// Zero is the default of any uninitialized BI_SUBJECTS value, so such a value reads as
        /// UNKNOWN.
        /// </summary>
        UNKNOWN = 0,
        GIFTBOX_UWP = 1,
        GIFTBOX_SERVICE = 2,
        GIFTBOX_STORE_APP = 3,
        HELLO_API = 4,
        ALU_WIN32 = 5,
        /// <summary>
        /// Every code is set explicitly, so new members can go into gaps such as 112–999 without
        /// renumbering existing ones.
        /// </summary>
        MYASUS_APPSTORE            = 100,
        MYASUS_CUSTOMER_SUPPORT    = 101,
        MYASUS_SWMGR_SERVICE      = 102,
        MYASUS_ALU       = 103,
        MYASUS_MAIN       = 104,
        MYASUS_SYS_DIAGNOSIS       = 105,
        MYASUS_OPTIMIZATION       = 106,
        MYASUS_SETTING               = 107,
        MYASUS_MESSAGE_CENTER     = 108,
        MYASUS_ACCOUNT_CENTER     = 109,
        MYASUS_TOTURIAL              = 110,
        MYASUS_HELLO                 = 111,
        /// <summary>
        /// This group mostly steps by 10, but jumps from 1020 to 1100.
        /// </summary>
        SCREENXPERT_SCREENPAD         = 1000,
        SCREENXPERT_LIBRA             = 1010,
        SCREENXPERT_PRECOG            = 1020,
        SCREENXPERT_QUICKKEYS         = 1100,
        SCREENXPERT_OFFICE_PPT        = 1110,
        SCREENXPERT_OFFICE_WORD       = 1120,
        SCREENXPERT_OFFICE_EXCEL      = 1130,
        SCREENXPERT_HANDWRITTING      = 1140,
        SCREENXPERT_NUMKEY            = 1150,
        SCREENXPERT_BRIVERIA_BRIDGE       = 1160,
        SCREENXPERT_BRIVERIA_FEATURE_SERVICE         = 1170,
        SCREENXPERT_BRIVERIA_INITIAL_SERVICE           = 1180,

    }
}
