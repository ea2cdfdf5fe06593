/*
 * Keeps a table of named analog-bus measurement points and reads any one of them through latch
 * access. Each point carries its limits, unit, hardware selection code and a linear scaling. The
 * constructor builds typed columns, makes the name the primary key and loads one row per entry of
 * the static AbusArray. ReadABus finds the row by name, writes its config code to the bus
 * configuration latch, strobes a conversion, reads the raw result and converts it to a signed
 * value, optionally applying the row's slope and offset. Callers see the same table through the
 * DataTable property.
 */
using System;
using System.Data;
using Agilent.SAPhysics.LatchAccess;

namespace SADCalServiceContainer
{
    public class ABus
    {
        /// <summary>
        /// Every hardware access in ReadABus goes through this object: one config write, one strobe
        /// write and one data read per call.
        /// </summary>
        private LatchAccess m_latchacc;
        public ABus(LatchAccess latchacc)
        {
            m_latchacc = latchacc;
            // Name is a non-null, unique string column. Together with the primary key set below,
            // this is what lets ReadABus find a row with Rows.Find(name).
            DataColumn column = new DataColumn(Header.Name);
            column.DataType = System.Type.GetType("System.String");
            column.ReadOnly = true;
            column.AllowDBNull = false;
            column.Unique = true;
            // Add the column to the table.
            m_table.Columns.Add(column);
            column = new DataColumn(Header.MinValue);
            column.DataType = System.Type.GetType("System.Double");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            column = new DataColumn(Header.MeasValue);
            column.DataType = System.Type.GetType("System.Double");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            column = new DataColumn(Header.MaxValue);
            column.DataType = System.Type.GetType("System.Double");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            column = new DataColumn(Header.Unit);
            column.DataType = System.Type.GetType("System.String");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            column = new DataColumn(Header.LimitFailed);
            column.DataType = System.Type.GetType("System.Boolean");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            // The column type is UInt16, matching ABusStruct.configValue. ReadABus relies on this
            // when it unboxes the cell with a direct (UInt16) cast; any other stored type would
            // make that cast throw InvalidCastException.
            column = new DataColumn(Header.ConfigValue);
            column.DataType = System.Type.GetType("System.UInt16");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            // The slope and offset columns are Double because ReadABus unboxes them with (double)
            // casts.
            column = new DataColumn(Header.ScalingSlope);
            column.DataType = System.Type.GetType("System.Double");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            column = new DataColumn(Header.ScalingOffset);
            column.DataType = System.Type.GetType("System.Double");
            column.ReadOnly = true;
            m_table.Columns.Add(column);
            // A single-column key on Name makes Rows.Find accept a plain string. Because of the
            // key, Rows.Add throws ConstraintException if AbusArray ever holds two entries with
            // the same name. Entries may still share a config code, as ABUS_DET_SYNTH and
            // ABUS_DET_SYNTH_DBM both use 0x0016.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = m_table.Columns[Header.Name];
            m_table.PrimaryKey = PrimaryKeyColumns;

            DataRow row;
            // Each row is filled while it is still detached and only then added, so the read-only
            // flags do not block these assignments. The Meas Value cell is left unset. Limit
            // Failed starts false for every row.
            foreach (ABusStruct ab in AbusArray)
            {
                row = m_table.NewRow();
                row[Header.Name] = ab.name;
                row[Header.MinValue] = ab.minValue;
                row[Header.MaxValue] = ab.maxValue;
                row[Header.LimitFailed] = false;
                row[Header.ConfigValue] = ab.configValue;
                row[Header.ScalingSlope] = ab.scalingSlope;
                row[Header.ScalingOffset] = ab.scalingOffset;
                row[Header.Unit] = ab.unit;

                m_table.Rows.Add(row);
            }
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so the table already exists when
        /// the constructor adds its columns.
        /// </summary>
        private DataTable m_table = new DataTable("ABUS");
        /// <summary>
        /// Returns the reading for one named node, converted to the range -10 to +10. If scale is
        /// true, the row's slope and offset are applied. An unknown name makes Rows.Find return
        /// null, and the next line then throws NullReferenceException.
        /// </summary>
        public double ReadABus(string abusName, bool scale)
        {


            DataRow foundRow = m_table.Rows.Find(abusName);
            UInt16 configValue = (UInt16)foundRow[Header.ConfigValue];

            // All nodes are read through the same three latches, so the config code written first
            // is the only per-node input. The order is config, then strobe, then read.
            m_latchacc.WriteValue("CRFS ABUS_CONFIG_ALL", configValue);
            m_latchacc.WriteValue("CRFS ABUS_ADC_CONVERT_STROBE", 1);
            UInt32 rawValue = (UInt32)m_latchacc.ReadValue("CRFS ABUS_ADC_READ_DATA"); 

            // Because 32768.0 is a double, the subtraction is done in floating point and raw
            // values below 32768 give negative results instead of wrapping. Raw 0 gives -10.0, raw
            // 32768 gives 0.0, raw 49152 gives 10*16384/32768 = 5.0, and raw 65535 gives about
            // 9.9997.
            double data = 10 * (rawValue - 32768.0) / 32768.0;
            // Slope and offset are read even when scale is false. In that case they have no effect
            // on the returned value.
            double slope = (double)foundRow[Header.ScalingSlope];
            double offset = (double)foundRow[Header.ScalingOffset];
            double ret = data;
            if (scale)
            {
                string unit = (string)foundRow[Header.Unit];
                // Rows whose unit is "dBm" can only be read unscaled. For those rows a request
                // with scale set throws System.Exception, and any other unit falls through to the
                // linear formula.
                switch (unit)
                {
                    case "dBm":
                        throw new System.Exception("Unable to scale dBm");
                }
                // For ABUS_+11CHK (slope 2.0, offset 0), data 5.5 becomes 11.0, which is inside
                // its 10.0 to 12.0 limits. For ABUS_AMP_BIAS1, data 8.0 becomes -61.728395*8 +
                // 679.012346 = 185.185.
                ret = slope * data + offset;
            }
            return ret;
        }
        /// <summary>
        /// Per-node constants, used only to seed the table's rows.
        /// </summary>
        struct ABusStruct
        {
            public string name;
            public UInt16 configValue;
            public double scalingSlope;
            public double scalingOffset;
            public double minValue;
            public double maxValue;
            public string unit;
            /// <summary>
            /// The argument order is name, config code, slope, offset, min, max, unit.
            /// </summary>
            public ABusStruct(string _name,
                UInt16 _configValue,
                double _scalingSlope,
                double _scalingOffset,
                double _minValue,
                double _maxValue,
                string _unit)

            {
                name = _name;
                configValue = _configValue;
                scalingSlope = _scalingSlope;
                scalingOffset = _scalingOffset;
                minValue = _minValue;
                maxValue = _maxValue;
                unit = _unit;
            }
            /// <summary>
            /// The argument order here is name, config code, min, max, unit, and then a sixth
            /// double. Overload resolution picks this constructor for the dBm entries, whose fifth
            /// argument is a string. Slope is fixed at 1.0 and offset at 0.0.
            /// </summary>
            public ABusStruct(string _name,
                UInt16 _configValue,
                double _minValue,
                double _maxValue,
                string _unit,
                double _couplingFactor)
            {
                name = _name;
                configValue = _configValue;
                minValue = _minValue;
                maxValue = _maxValue;
                unit = _unit;
                scalingSlope = 1.0;
                scalingOffset = 0.0;
            }
        }
        /// <summary>
        /// The rows enter the table in this order, one per entry. The name column must stay unique
        /// across all entries.
        /// </summary>
        private static ABusStruct[] AbusArray = new ABusStruct[]{            
            new ABusStruct("ABUS_+32CHK",                0x000F,  6.097560975609756,           0.0,  28.7,     35.4,    "V"),
            new ABusStruct("ABUS_+11CHK",                0x0100,  2.0,                         0.0,  10.0,     12.0,    "V"),
            new ABusStruct("+10VA",                      0x0008,  1.0,                         0.0,  9.0,      11.0,    "V"),
            new ABusStruct("+5VA",                       0x000B,  1.0,                         0.0,  4.5,      5.5,     "V"),
            new ABusStruct("+3.3VA",                     0x000D,  1.0,                         0.0,  3.0,      3.6,     "V"),
            new ABusStruct("ACOM",                       0x0014,  1.0,                         0.0, -0.2,      0.2,     "V"),
            new ABusStruct("-3.3VA",                     0x000E,  1.0,                         0.0, -3.6,     -3.0,     "V"),
            new ABusStruct("-5VA",                       0x000C,  1.0,                         0.0, -5.5,     -4.5,     "V"),
            new ABusStruct("-6.1VA",                     0x000A,  1.0,                         0.0, -6.7,     -5.5,     "V"),
            new ABusStruct("-10VA",                      0x0009,  1.0,                         0.0, -11.0,    -9.0,     "V"),
            new ABusStruct("ABUS_AMP_BIAS1",             0x0045,  -61.7283950617284, 679.0123456790124,  136.0,  185.0,   "mA"),
            new ABusStruct("ABUS_AMP_BIAS2",             0x0046,  -61.7283950617284, 679.0123456790124,  136.0,  185.0,   "mA"),
            new ABusStruct("ABUS_-2.5V_REF",             0x0010,  1.0,                         0.0, -2.6,     -2.4,     "V"),
            new ABusStruct("ABUS_+2.5V_REF",             0x0013,  1.0,                         0.0,  2.4,      2.6,     "V"),
            new ABusStruct("ABUS_VCO_TUNE",              0x0200,  3.4482758620689657,          0.0,  0.28,     17.0,   "V"),
            new ABusStruct("ABUS_DET_SYNTH",             0x0016,  1.0,                         0.0,  0.0,      0.2,     "V"),
            new ABusStruct("ABUS_DET_SYNTH_DBM",         0x0016,  -30.0,                        20.0, "dBm",  0.172),
            new ABusStruct("ABUS_LO_MOD_DRIVE",          0x0024,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_PRE_LEVEL_REF",         0x0025,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_PRE_LEVEL_DET",         0x0027,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_LO_LEVEL_REF_DAC",      0x0017,  1.0,                         0.0,  0.0,      2.5,     "V"),
            new ABusStruct("ABUS_DET_LO",                0x0026,  1.0,                         0.0,  0.0,      5.0,     "V"),
            new ABusStruct("ABUS_DET_LO_DBM",            0x0026,  -30.0,                        20.0, "dBm",  0.060),
            new ABusStruct("ABUS_I_P",                   0x0043,  1.0,                         0.0, -12.5,     12.5,    "V"),
            new ABusStruct("ABUS_I_N",                   0x0042,  1.0,                         0.0, -12.5,     12.5,    "V"),
            new ABusStruct("ABUS_Q_P",                   0x0041,  1.0,                         0.0, -12.5,     12.5,    "V"),
            new ABusStruct("ABUS_Q_N",                   0x0040,  1.0,                         0.0, -12.5,     12.5,    "V"),
            new ABusStruct("ABUS_VBLO_DAC",              0x0011,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_QUAD_DAC",              0x0012,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_QUAD_LOOP",             0x0300,  2.0,                         0.0,  0.8,      1.8,     "V"),
            new ABusStruct("ABUS_DET_MOD",               0x0015,  1.0,                         0.0,  0.0,      0.2,     "V"),  
            new ABusStruct("ABUS_DET_MOD_DBM",           0x0015,  -30.0,                        20.0, "dBm",  0.110),
            new ABusStruct("ABUS_TEMP_CTRL_CURR",        0x0082,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_ALC_TEMP",              0x0084,  100.0,                       0.0,    0.0,    100.0,   "°C"),
            new ABusStruct("ABUS_ALC_DETECTOR",          0x0083,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_ALC_LOG_DET",           0x0085,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_ALC_REF",               0x0086,  1.0,                         0.0,    0.0,    10.0,    "V"),
            new ABusStruct("ABUS_-10VPALC",              0x0087,  2.0,                         0.0, -11.0,     -9.0,    "V"),
            new ABusStruct("ABUS_ALC_LOOP_INT",          0x0044,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_ALC_MOD",               0x0047,  1.0,                         0.0, -10.0,     10.0,    "V"),
            new ABusStruct("ABUS_ALC_BULK_R_DAC",        0x0020,  1.0,                         0.0, -2.0,      2.0,     "V"),
            new ABusStruct("ABUS_ALC_MOD_BIAS_DAC",      0x0021,  1.0,                         0.0, -2.0,      2.0,     "V"),
            new ABusStruct("ABUS_ALC_MOD_OFFSET_DAC",    0x0022,  1.0,                         0.0, -2.0,      2.0,     "V"),
            new ABusStruct("ABUS_ALC_LOG_OFFSET_DAC",    0x0023,  1.0,                         0.0, -2.0,      2.0,     "V"),

            new ABusStruct("ABUS_DET_MOD_FLT",           0x0081,  1.0,                         0.0, 0.0,      5.0,        "V"),
            new ABusStruct("ABUS_DET_MOD_FLT_DBM",       0x0081,  -30.0,                        20.0, "dBm",  0.081),
        };
        /// <summary>
        /// These are the column-name strings shared by the constructor, ReadABus and any caller
        /// that indexes DataTable. A name changed here changes the column it selects everywhere.
        /// </summary>
        public static class Header
        {
            public static string Name { get { return "ABUS Node Name"; } }
            public static string MinValue { get { return "Min Value"; } }
            public static string MeasValue { get { return "Meas Value"; } }
            public static string MaxValue { get { return "Max Value"; } }
            public static string Unit { get { return "Unit"; } }
            public static string LimitFailed { get { return "Limit Failed"; } }
            public static string ConfigValue { get { return "Config Value"; } }
            public static string ScalingSlope { get { return "ScalingSlope"; } }
            public static string ScalingOffset { get { return "ScalingOffset"; } }
            public static string ScaleDelegate { get { return "ScaleDelegate"; } }
        }

        /// <summary>
        /// This returns the live table instance, so callers read the same rows this class holds.
        /// </summary>
        public DataTable DataTable
        {
            get { return m_table; }
        }
    }
}
