/*
 * Holds one serial bus speed in a mutable Value, which the type converter named in the attribute
 * converts to and from text. The constants give fixed speeds, and LimitSerialBusSpeed clamps a
 * value between SBUS_MIN_SPD and SBUS_TRUE_MAX_SPD.
 */
using System;

namespace HwMgr.Addresses.Serial
{
    [System.ComponentModel.TypeConverterAttribute(typeof(HwMgr.TypeConverters.SerialBusSpeedTypeConverter))]
    public class SerialBusSpeed
    {
        public const uint SBUS_TRUE_MAX_SPD = 16500000;
        public const uint SBUS_BUS_SPD = 3750000;
        public const uint SBUS_MIN_SPD = 250000;
        public const uint SBUS_MAX_ADC_SPD = 2000000;
        public const uint SBUS_MID_ADC_SPD = 1000000;
        public const uint SBUS_EEPROM_SPD = 1000000;
        public const uint SBUS_NSC_EEPROM_SPD = 1000000;

        public const uint ANTLES_MAX_SPD = 4000000;
        public const uint ANTLES_BUS_SPD = 1000000;
        public const uint ANTLES_LOW_SPD = 250000;

        /// <summary>
        /// The parameterless constructor leaves this at 0.
        /// </summary>
        private uint m_SpeedValue = 0;

        public SerialBusSpeed()
        {
        }

        public SerialBusSpeed(uint speed)
        {
            m_SpeedValue = speed;
        }

        public uint Value
        {
            get { return m_SpeedValue; }
            set { m_SpeedValue = value; }
        }

        public static uint LimitSerialBusSpeed(uint value)
        {
            // The clamp applies the upper bound first, then the lower; for example, 20000000
            // becomes 16500000 and 100000 becomes 250000.
            value = Math.Min(value, SerialBusSpeed.SBUS_TRUE_MAX_SPD);
            value = Math.Max(value, SerialBusSpeed.SBUS_MIN_SPD);

            return value;
        }
    }
}
