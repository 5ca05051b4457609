/*
 * Holds the column-name constants and plain property-bag classes used to carry vehicle, ECU,
 * protocol, cable, history and related rows as typed objects. Apart from one toString method,
 * nothing here reads a database or runs logic. The static AlreadyConnected counter is the only
 * shared mutable state.
 */
using System;

namespace AlienCommonResources
{
    public class AlienData
    {
        /// <summary>
        /// Static and public, so there is one value for the whole process, shared by all callers.
        /// It starts at 0.
        /// </summary>
        public static int AlreadyConnected = 0;

        //list view
        public const string COLUMN_ID = "ID";
        /// <summary>
        /// The constant names and their string values do not always agree in spelling or case, for
        /// example COLUMN_MODEL is "model" and COLUMN_VEHICLETYPE_ICON is upper case. Copy the
        /// value exactly when writing a query.
        /// </summary>
        public const string COLUMN_VEHICLETYPE = "VehicleType";
        public const string COLUMN_VEHICLETYPE_ICON = "VEHICLETYPE_ICON";
        public const string COLUMN_ECUTYPE = "ECUType";
        public const string COLUMN_BRAND = "Brand";
        public const string COLUMN_MODEL = "model";
        public const string COLUMN_MODELGENERATION = "ModelGeneration";
        public const string COLUMN_MODELCODE = "ModelCode";
        public const string COLUMN_MODELTYPE = "ModelType";
        public const string COLUMN_MODELYEAR = "ModelYear";
        public const string COLUMN_ECUBRAND = "EcuBrand";
        public const string COLUMN_ECUVERSION = "EcuVersion";
        public const string COLUMN_VERSION = "VERSION";
        public const string COLUMN_ENGINEMANUFACTURER = "EngineManufacturer";
        public const string COLUMN_ENGINEMODEL = "EngineModel";
        public const string COLUMN_ENGINECODE = "EngineCode";
        public const string COLUMN_FUEL = "Fuel";
        public const string COLUMN_EMISSIONS = "EMISSIONS";
        public const string COLUMN_EMISSIONSTANDARDEURO = "EmissionStandardEuro";
        public const string COLUMN_EMISSIONSTANDARDTIER = "EmissionStandardTier";
        public const string COLUMN_CM3 = "cm3";
        public const string COLUMN_CUI = "cui";
        public const string COLUMN_KW = "KW";
        public const string COLUMN_PS = "PS";
        public const string COLUMN_HP = "HP";
        public const string COLUMN_NM = "NM";
        public const string COLUMN_FTLB = "ftlb";
        public const string COLUMN_TRANSMISSIONTYPE = "TransmissionType";
        public const string COLUMN_OBD_PROTOCOL = "obd_protocol";
        public const string COLUMN_OBD_SET = "obd_set";
        public const string COLUMN_BENCH_PROTOCOL = "bench_protocol";
        public const string COLUMN_BENCH_SET = "bench_set";
        public const string COLUMN_BOOT_PROTOCOL = "boot_protocol";
        public const string COLUMN_BOOT_SET = "boot_set";
        // other tables
        public const string COLUMN_PRT_SET = "prt_set";
        public const string COLUMN_PRT = "prt";
        public const string COLUMN_FAM_DESC = "fam_desc";
        public const string COLUMN_COMMUNICATION_MODE = "CommunicationMode";
        public const string COLUMN_DLL = "dll";
        public const string COLUMN_NEEDORI = "needOri";
        public const string COLUMN_VR = "VR";
        public const string COLUMN_CVN = "CVN";
        public const string COLUMN_CLONE = "CLONE";
        public const string COLUMN_PATCH = "PATCH";
        public const string COLUMN_READPWD = "READPWD";
        public const string COLUMN_READOBDDATA = "READOBDDATA";
        /// <summary>
        /// The constant name and its column differ: COLUMN_READ_TIME maps to "maxreadtime" and
        /// COLUMN_WRITE_TIME maps to "maxwritetime".
        /// </summary>
        public const string COLUMN_READ_TIME = "maxreadtime";
        public const string COLUMN_WRITE_TIME = "maxwritetime";
        /// <summary>
        /// Another name that differs from its value: COLUMN_GROUP is the column "grp".
        /// </summary>
        public const string COLUMN_GROUP = "grp";
        public const string COLUMN_DLLPATCH = "dllPatch";
        public const string COLUMN_COMPRESS_VAG = "compressVAG";
        public const string COLUMN_SKIP_CKS_READ = "skipCKSRead";
        public const string COLUMN_SKIP_CKS_WRITE = "skipCKSWrite";
        public const string COLUMN_COMING_SOON = "COMING_SOON";
        public const string COLUMN_CAN_READ = "CanRead";
        public const string COLUMN_ID_GROUP = "IDGroup";
        public const string COLUMN_CRP_NAME = "CrpName";
        public const string COLUMN_MICRO_DESC = "MicroDesc";
        public const string COLUMN_FLASH_DESC = "FlashDesc";

        /// <summary>
        /// Links a cable to a protocol through ID_PRT. It has the same shape as
        /// s_VEHICLELIST_CABLE_VEHICLE except for that first key.
        /// </summary>
        public class s_VEHICLELIST_CABLE_PRT
        {
            public int ID_PRT { get; set; }
            public string ID_CABLE { get; set; }
            public string ID_CAT { get; set; }
            public string CABLE_DESC { get; set; }
            public string LINK_STORE { get; set; }
        }

        /// <summary>
        /// Links a cable to a vehicle through ID_VEHICLE. The other four properties match
        /// s_VEHICLELIST_CABLE_PRT.
        /// </summary>
        public class s_VEHICLELIST_CABLE_VEHICLE
        {
            public int ID_VEHICLE { get; set; }
            public string ID_CABLE { get; set; }
            public string ID_CAT { get; set; }
            public string CABLE_DESC { get; set; }
            public string LINK_STORE { get; set; }
        }

        /// <summary>
        /// Holds one vehicle row. Engine figures and protocol numbers are ints, so an absent value
        /// is 0. IS_FAVORITE, the *_VISIBILITY members and both INSERT_DATE members are plain
        /// strings rather than bool or DateTime.
        /// </summary>
        public class s_VEHICLELIST_VEHICLES
        {
            public bool IS_SELECTED { get; set; }
            public string IS_FAVORITE { get; set; }
            public int ID { get; set; }
            public string VEHICLETYPE { get; set; }
            public string VEHICLETYPE_ICON { get; set; }
            public string ECUTYPE { get; set; }
            public string BRAND { get; set; }
            public string COMPLETEMODEL { get; set; }
            public string MODEL { get; set; }
            public string MODELGENERATION { get; set; }
            public string MODELCODE { get; set; }
            public string MODELTYPE { get; set; }
            public string MODELYEAR { get; set; }
            public string VERSION { get; set; }
            public string ENGINEMANUFACTURER { get; set; }
            public string ENGINEMODEL { get; set; }
            public string ENGINECODE { get; set; }
            public string FUEL { get; set; }
            public string EMISSIONS { get; set; }
            public string EMISSIONSTANDARDEURO { get; set; }
            public string EMISSIONSTANDARDTIER { get; set; }
            public int CM3 { get; set; }
            public int CUI { get; set; }
            public int KW { get; set; }
            public int PS { get; set; }
            public int HP { get; set; }
            public int NM { get; set; }
            public int FTLB { get; set; }
            public string ECU { get; set; } //for old compatibility
            public string TRASMISSIONTYPE { get; set; }
            /// <summary>
            /// Each of the OBD, bench and boot paths pairs an int protocol with a string set,
            /// mirroring the *_protocol and *_set column constants.
            /// </summary>
            public int OBD_PROTOCOL { get; set; }
            public string OBD_SET { get; set; }
            public string OBD_ICON_VISIBILITY { get; set; }
            public int BENCH_PROTOCOL { get; set; }
            public string BENCH_SET { get; set; }
            public string BENCH_ICON_VISIBILITY { get; set; }
            public int BOOT_PROTOCOL { get; set; }
            public string BOOT_SET { get; set; }
            public string BOOT_ICON_VISIBILITY { get; set; }
            public string OBD_BENCH_SEPARATOR_VISIBILITY { get; set; }
            public string BENCH_BOOT_SEPARATOR_VISIBILITY { get; set; }
            public string PRT_NOT_FOUND_VISIBILITY { get; set; }
            public string INSERT_DATE { get; set; }
            public string INSERT_DATE_STD { get; set; }

            /// <summary>
            /// This is lowercase toString, not an override, so ToString() and string interpolation
            /// still give the type name. Values are joined with no separator. Null strings add
            /// nothing and ints add their decimal text. For example, BRAND "X" and MODEL "Y" with
            /// everything else null or 0 gives "XY00000000": seven zeros for CM3 through FTLB, and
            /// one for OBD_PROTOCOL. ID, VEHICLETYPE, the visibility fields and the dates are not
            /// included.
            /// </summary>
            public string toString()
            {
                return ECUTYPE + BRAND + MODEL + MODELGENERATION + MODELCODE + MODELTYPE + MODELYEAR + VERSION + ENGINEMANUFACTURER + ENGINEMODEL + ENGINECODE + FUEL + EMISSIONS + EMISSIONSTANDARDEURO + EMISSIONSTANDARDTIER + CM3 + CUI + KW + PS + HP + NM + FTLB + ECU + TRASMISSIONTYPE + OBD_PROTOCOL + OBD_SET;
            }
        }

        /// <summary>
        /// Holds the ECU fields of a vehicle plus its three protocol and set pairs, without the
        /// descriptive vehicle data.
        /// </summary>
        public class s_ECUINFO
        {
            
            public string ECUTYPE { get; set; }
            public string ECU { get; set; }
            public int OBD_PROTOCOL { get; set; }
            public string OBD_SET { get; set; }
            public int BENCH_PROTOCOL { get; set; }
            public string BENCH_SET { get; set; }
            public int BOOT_PROTOCOL { get; set; }
            public string BOOT_SET { get; set; }
        }

        /// <summary>
        /// Holds the settings of one protocol set. Most flags are bool, but NEEDORI, GRP and PLUGIN
        /// are ints. TIME_READ and TIME_WRITE hold the "maxreadtime" and "maxwritetime" values.
        /// </summary>
        public class s_PRTINFO
        {
            public string PRT_SET { get; set; }
            public int PROTOCOL { get; set; }
            public string FAM_DESC { get; set; }
            public string DLL { get; set; }
            public int NEEDORI { get; set; }
            public bool VR { get; set; }
            public int TIME_READ { get; set; }
            public int TIME_WRITE { get; set; }
            public int GRP { get; set; }
            public int PLUGIN { get; set; }
            public bool CVN { get; set; }
            public bool CLONE { get; set; }
            public bool PATCH { get; set; }
            public bool READPWD { get; set; }
            public bool READOBDDATA { get; set; }
            public string DLLPATCH { get; set; }
            public bool COMPRESS_VAG { get; set; }
            public bool SKIP_CKS_READ { get; set; }
            public bool SKIP_CKS_WRITE { get; set; }
            public bool COMING_SOON { get; set; }
            public bool CANREAD { get; set; }
            public string COMMUNICATION_MODE { get; set; }
        }

        /// <summary>
        /// Pairs a group id with a CRP name. The property names use mixed casing unlike the other
        /// classes here.
        /// </summary>
        public class s_CRP
        {
            public int groupId { get; set; }
            public string CRPName { get; set; }
        }

        /// <summary>
        /// RELEASE here is a string, while s_KV2_OBDII.RELEASE is an int.
        /// </summary>
        public class s_COMINGSOON_VEHICLES
        {
            public string CONNECTION { get; set; }
            public int PLUGIN { get; set; }
            public string DESCRIPTION { get; set; }
            public string RELEASE { get; set; }
        }

        /// <summary>
        /// INSERT_DATE is a nullable DateTime, matching AlienDB.queryGetDateTime, which returns
        /// null for a NULL column.
        /// </summary>
        public class s_VEHICLELIST_HISTORY
        {
            public int ID { get; set; }
            public int ID_VEHICLE { get; set; }
            public int PRT { get; set; }
            public string PRT_SET { get; set; }
            public DateTime? INSERT_DATE { get; set; }
        }

        /// <summary>
        /// CVN is a bool, and the other numeric members are ints.
        /// </summary>
        public class s_KV2_OBDII
        {
            public int KV2 { get; set; }
            public string KV2_DESC { get; set; }
            public string NG { get; set; }
            public int ABIL_ABL { get; set; }
            public int ABIL_ABL_SLV { get; set; }
            public int RELEASE { get; set; }
            public bool CVN { get; set; }
        }

    }
}
