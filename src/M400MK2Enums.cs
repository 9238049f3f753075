namespace BrinoVia
{
    /// <summary>
    /// Test type, byte 2 of an M400 MK2 result block
    /// </summary>
    public enum M400MK2TestType
    {
        NONE = 0,
        TRMS_VOLTAGE = 1,
        DC_VOLTAGE = 2,
        AC_VOLTAGE = 3,
        TRMS_CURRENT = 4,
        DC_CURRENT = 5,
        AC_CURRENT = 6,
        DAR = 7,
        PI = 8,
        TIMED_INSULATION = 9,
        INSULATION = 10,
        RESISTANCE = 11,
        RELATIVE_OHM = 12,
        CAPACITANCE = 13,
        STRESS_TEST = 14,
        SUPER_STRESS_TEST = 15,
        REN = 16,
        RESERVED = 17
    }

    /// <summary>
    /// What a result item measures; 0 stands for no measurement, so NONE, the DAR and PI ratio, is not 0
    /// </summary>
    public enum M400MK2MeasTypes
    {
        RESISTANCE = 1,
        VOLTAGE,
        CURRENT,
        CAPACITANCE,
        FREQUENCY,
        DB,
        DISTANCE,
        CAPACITANCE_PER_UNIT,
        REN,
        NONE
    }

    /// <summary>
    /// Unit codes, the low 3 bits of a result item's flags byte; 0 is no unit
    /// </summary>
    public enum M400MK2ResistanceMetrics { OHM = 1, KILOHM, MEGOHM, GIGOHM }

    public enum M400MK2VoltageMetrics { MILLIVOLTS = 1, VOLTS, KILOVOLTS }

    public enum M400MK2CurrentMetrics { NANOAMP = 1, MICROAMP, MILLIAMP, AMP }

    public enum M400MK2CapacitanceMetrics { NANOFARAD = 1, MICROFARAD }

    public enum M400MK2FrequencyMetrics { HERTZ = 1, KILOHERTZ }

    public enum M400MK2DistanceMetrics { METRE = 1, FOOT, KILOMETRE, KILOFOOT }

    public enum M400MK2RENMetrics { RESISTANCE = 1, CAPACITANCE }
}
