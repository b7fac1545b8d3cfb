/*
 * Converts between semicolon-separated vehicle text files and s_VEHICLE records, using
 * Encoding.Default for both reading and writing. On load, each non-empty line is split on ';' and
 * ToVehicle maps its columns to fields by FIELD_LST position. On save, ToColumns flattens each
 * vehicle into one fixed column order and WriteColumns keeps only the leading columns: 20 for a
 * list file and 18 for a .dat file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace DALVINEX {
    /// <summary>
    /// Only TOT_FIELDS (18) is used, as the number of leading columns written to a .dat file. Its
    /// first 18 members line up with FIELD_LST, so a .dat file is a list file without the MANUAL
    /// and DBDIFF columns.
    /// </summary>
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
    /// <summary>
    /// ToVehicle reads columns at these positions and ToColumns writes them in the same order.
    /// TOT_FIELDS is 20, so every list column is written.
    /// </summary>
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

    /// <summary>
    /// Vehicle groups: each item's DefaultValue is the ID of its group
    /// </summary>
    public enum VEHICLE_TYPE {
        [DefaultValue("CAR")] Car,
        [DefaultValue("BIKE")] Bike,
        [DefaultValue("TRACTOR")] Tractor,
        [DefaultValue("BOAT")] Boat
    }

    /// <summary>
    /// The vehicles of a group
    /// </summary>
    public struct s_VEHICLE_FILE {
        public String Group;
        public List<s_VEHICLE> Vehicles;

        /// <summary>
        /// A default-constructed s_VEHICLE_FILE has a null Vehicles list, so this constructor is
        /// what makes the list ready for adding items.
        /// </summary>
        public s_VEHICLE_FILE(String Group) {
            this.Group = Group;
            this.Vehicles = new List<s_VEHICLE>();
        }
    }

    /// <summary>
    /// Vehicle list files: one vehicle a line ending in CRLF, its columns separated by ';'
    /// (FIELD_LST in a list file, FIELD_DAT in a .dat file for the device)
    /// </summary>
    public class DalviNex {
        public String DefaultListFileExt = ".lst";
        public String DefaultDataFileExt = ".dat";
        public String DefaultCustomSuffix = "_C";

        /// <summary>
        /// Read a list file
        /// </summary>
        public void LoadFromFile(String PathFileName, ref s_VEHICLE_FILE VehicleFile) {
            // Zero-length lines are skipped, and the previous list is replaced rather than
            // appended to. Group is left unchanged.
            VehicleFile.Vehicles = File.ReadAllLines(PathFileName, Encoding.Default).Where(x => x.Length > 0).Select(x => ToVehicle(x.Split(';'))).ToList();
        }

        /// <summary>
        /// Write a list file
        /// </summary>
        public void SaveToFile(s_VEHICLE_FILE VehicleFile, String PathFileName) {
            WriteColumns(VehicleFile, PathFileName, (int)FIELD_LST.TOT_FIELDS);
        }

        /// <summary>
        /// Write a .dat file for the device in the layout of the given version (2.0: FIELD_DAT)
        /// </summary>
        public void SaveToDAT(s_VEHICLE_FILE VehicleFile, String PathFileName, Version DatVersion) {
            // Version equality compares every component, so new Version(2, 0, 0) has Build 0
            // instead of -1 and is rejected here just like 3.0.
            if(DatVersion != new Version(2, 0))
                throw new NotSupportedException("Vehicle .dat layout " + DatVersion + " is not supported");
            WriteColumns(VehicleFile, PathFileName, (int)FIELD_DAT.TOT_FIELDS);
        }

        private void WriteColumns(s_VEHICLE_FILE VehicleFile, String PathFileName, int Fields) {
            // Every line, including the last, ends in CRLF, and an empty vehicle list produces a
            // zero-byte file. String.Join writes null fields as empty text. For example, with
            // Fields set to 18 the Manual and DBDiff columns are dropped.
            File.WriteAllBytes(PathFileName, Encoding.Default.GetBytes(String.Concat(VehicleFile.Vehicles.Select(x => String.Join(";", ToColumns(x).Take(Fields)) + "\r\n"))));
        }

        /// <summary>
        /// The order here must stay in step with FIELD_LST and FIELD_DAT, because WriteColumns
        /// keeps a prefix of this array. Moving a field would shift every column after it in both
        /// file types.
        /// </summary>
        private static String[] ToColumns(s_VEHICLE V) {
            return new String[] { V.ID, V.Brand, V.Model, V.ModelDesc, V.Engine, V.HP, V.Fuel, V.EngineDesc, V.ECUModel, V.ECUVersion,
                                  V.CambioType, V.CambioModel, V.CambioGears, V.Protocol, V.ProtocolID, V.CambioProtocol, V.CambioProtocolID,
                                  V.Option, V.Manual, V.DBDiff };
        }

        private static s_VEHICLE ToVehicle(String[] Columns) {
            // Columns missing from a short line come back as "" and extra columns are ignored. For
            // example, an 18-column line read from a .dat layout gives Manual and DBDiff as "".
            Func<FIELD_LST, String> C = f => ((int)f < Columns.Length) ? Columns[(int)f] : "";
            s_VEHICLE V = new s_VEHICLE();
            V.ID = C(FIELD_LST.ID);
            V.Brand = C(FIELD_LST.BRAND);
            V.Model = C(FIELD_LST.MODEL);
            V.ModelDesc = C(FIELD_LST.MODEL_DESC);
            V.Engine = C(FIELD_LST.ENGINE);
            V.HP = C(FIELD_LST.HP);
            V.Fuel = C(FIELD_LST.FUEL);
            V.EngineDesc = C(FIELD_LST.ENGINE_DESC);
            V.ECUModel = C(FIELD_LST.ECU_MODEL);
            V.ECUVersion = C(FIELD_LST.ECU_VERSION);
            V.CambioType = C(FIELD_LST.CAMBIO_TYPE);
            V.CambioModel = C(FIELD_LST.CAMBIO_MODELLO);
            V.CambioGears = C(FIELD_LST.CAMBIO_MARCE);
            V.Protocol = C(FIELD_LST.PROTOCOL);
            V.ProtocolID = C(FIELD_LST.PROTOCOL_ID);
            V.CambioProtocol = C(FIELD_LST.CAMBIO_PROTOCOL);
            V.CambioProtocolID = C(FIELD_LST.CAMBIO_ID_PROTOCOL);
            V.Option = C(FIELD_LST.OPTION);
            V.Manual = C(FIELD_LST.MANUAL);
            V.DBDiff = C(FIELD_LST.DBDIFF);
            return V;
        }
    }
}
