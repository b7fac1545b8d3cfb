using System;

namespace DALVINEX {
    internal enum FIELD_DAT {
        ID                  = 0,
        BRAND,
        MODEL,
        MODEL_DESC,
        ENGINE,
        HP,
        FUEL,
        ENGINE_DESC,
        ECU_MODEL,
        ECU_VERSION,
        CAMBIO_TYPE,
        CAMBIO_MODELLO,
        CAMBIO_MARCE,
        PROTOCOL,
        PROTOCOL_ID,
        CAMBIO_PROTOCOL,
        CAMBIO_ID_PROTOCOL,
        OPTION,
        TOT_FIELDS
    };
    internal enum FIELD_LST {
        ID                  = 0,
        BRAND,
        MODEL,
        MODEL_DESC,
        ENGINE,
        HP,
        FUEL,
        ENGINE_DESC,
        ECU_MODEL,
        ECU_VERSION,
        CAMBIO_TYPE,
        CAMBIO_MODELLO,
        CAMBIO_MARCE,
        PROTOCOL,
        PROTOCOL_ID,
        CAMBIO_PROTOCOL,
        CAMBIO_ID_PROTOCOL,
        OPTION,
        MANUAL,
        DBDIFF,
        TOT_FIELDS
    }
    public struct s_VEHICLE {
        public String ID;
        public String Brand;
        public String Model;
        public String ModelDesc;
        public String Engine;
        public String HP;
        public String Fuel;
        public String EngineDesc;
        public String ECUModel;
        public String ECUVersion;
        public String CambioType;
        public String CambioModel;
        public String CambioGears;
        public String Protocol;
        public String ProtocolID;
        public String CambioProtocol;
        public String CambioProtocolID;
        public String Option;
        public String Manual;
        public String DBDiff;
    }
}
