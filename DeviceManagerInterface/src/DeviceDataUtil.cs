/*
 * Reads and writes single bits of 16-bit register words and parses register values typed as text.
 * GetBitValue and SetBitValue accept bit indexes 0 to 15 and throw IndexOutOfRangeException
 * otherwise. WellGroupUtil builds on them: each well group has an open bit and a direction bit,
 * and direction bits past 15 spill into a second register word, so its setters take the words by
 * ref and write back only the word that changed.
 */
using System;
using System.Collections.Generic;

namespace DeviceManagerInterface
{
    public class DeviceDataUtil
    {
        /// <summary>
        /// The mask is applied after widening to int; for bitIndex 15 the mask is 0x8000, the sign
        /// bit, so any negative short reports true.
        /// </summary>
        public static bool GetBitValue(short data, int bitIndex)
        {
            bool isTrue = false;
            if (0 <= bitIndex && bitIndex < 16)
            {
                isTrue = (data & (1 << bitIndex)) != 0;
            }
            else
            {
                throw new System.IndexOutOfRangeException("bit index is out of range");
            }
            return isTrue;
        }

        /// <summary>
        /// The argument is passed by value, so callers must use the returned word.
        /// </summary>
        public static short SetBitValue(short srcShort, int bitIndex, bool bitValue)
        {
            if (0 <= bitIndex && bitIndex < 16)
            {
                if (bitValue)
                {
                    srcShort |= (short)(1 << bitIndex);
                }
                else
                {
                    // The complement of the one-bit mask keeps every other bit; for bitIndex 3 the
                    // mask is 0xFFF7, so 0x000F becomes 0x0007.
                    srcShort &= (short)~(1 << bitIndex);
                }

                return srcShort;
            }
            else
            {
                throw new System.IndexOutOfRangeException("bit index is out of range");
            }
        }

        /// <summary>
        /// Tries decimal, then hexadecimal, then binary, keeping the first that parses and throwing
        /// a plain Exception when none does. The order settles ambiguous text: "10" yields 10,
        /// never 16; "1F" fails as decimal and yields 31 as hex.
        /// </summary>
        public static short GetShortValue(String value)
        {
            short vshort = -1;
            bool isConverted = true;
            try
            {
                vshort = Convert.ToInt16(value);
                isConverted = true;
            }
            catch (Exception)
            {
                isConverted = false;
            }

            if (!isConverted)
            {
                try
                {
                    vshort = Convert.ToInt16(value, 16);
                    isConverted = true;
                }
                catch (Exception)
                {
                    isConverted = false;
                }
            }

            // Reached only when both earlier bases fail, such as a sixteen-digit string of ones,
            // which overflows decimal and hex but parses as binary to -1.
            if (!isConverted)
            {
                try
                {
                    vshort = Convert.ToInt16(value, 2);
                    isConverted = true;
                }
                catch (Exception)
                {
                    isConverted = false;
                }
            }

            if (!isConverted)
            {
                throw new Exception("Incorrect value :" + value);
            }

            return vshort;
        }

        /// <summary>
        /// Unlike the one-argument overload, null or empty text returns 0. baseValue is tried
        /// first; a base Convert rejects throws and is caught like a parse failure, so the call
        /// falls back to hex and then binary.
        /// </summary>
        public static short GetShortValue(String value, int baseValue)
        {
            short vshort = -1;
            bool isConverted = true;

            if (String.IsNullOrEmpty(value))
                return 0;
            try
            {
                vshort = Convert.ToInt16(value, baseValue);
                isConverted = true;
            }
            catch (Exception)
            {
                isConverted = false;
            }

            if (!isConverted)
            {
                try
                {
                    vshort = Convert.ToInt16(value, 16);
                    isConverted = true;
                }
                catch (Exception)
                {
                    isConverted = false;
                }
            }

            if (!isConverted)
            {
                try
                {
                    vshort = Convert.ToInt16(value, 2);
                    isConverted = true;
                }
                catch (Exception)
                {
                    isConverted = false;
                }
            }

            if (!isConverted)
            {
                throw new Exception("Incorrect value :" + value);
            }

            return vshort;
        }
    }

    public class WellGroupUtil
    {
        private static Dictionary<WellGroup, int> WellGroupOnBit = new Dictionary<WellGroup, int>()
        {
            {WellGroup.WG1,1},
            {WellGroup.WG2,2},
            {WellGroup.WG3,3},
            {WellGroup.WG4,4},
            {WellGroup.WG5,5},
            {WellGroup.WG6,6},
            {WellGroup.WG7,7},
            {WellGroup.WG8,8}
        };
        /// <summary>
        /// Direction bits 11 to 18 span both words: WG5 maps to bit 15 of the first word, while WG6
        /// to WG8 map to bits 0 to 2 of the second.
        /// </summary>
        private static Dictionary<WellGroup, int> WellGroupXYDirection = new Dictionary<WellGroup, int>()
        {
            {WellGroup.WG1,11},
            {WellGroup.WG2,12},
            {WellGroup.WG3,13},
            {WellGroup.WG4,14},
            {WellGroup.WG5,15},
            {WellGroup.WG6,16},
            {WellGroup.WG7,17},
            {WellGroup.WG8,18}
        };

        public static bool IsWellGroupOpen(short MBR_FM_1_16, WellGroup wg)
        {
            var value = DeviceDataUtil.GetBitValue(MBR_FM_1_16, WellGroupUtil.WellGroupOnBit[wg]);
            return value;
        }

        public static void SetWellGroupOpen(ref short MBR_FM_1_16, WellGroup wg, bool isOpen)
        {
            MBR_FM_1_16 = DeviceDataUtil.SetBitValue(MBR_FM_1_16, WellGroupUtil.WellGroupOnBit[wg], isOpen);
        }

        public static bool IsWellGroupY(short MBR_FM_1_16, short MBR_FM_17_26, WellGroup wg)
        {
            // Indexes of 16 or more are rebased into the second word; WG7 gives 17, read as bit 1
            // of MBR_FM_17_26.
            int bitIndex = WellGroupUtil.WellGroupXYDirection[wg];
            bool highByte = bitIndex >= 16;
            if (highByte)
                bitIndex -= 16;
            var value = DeviceDataUtil.GetBitValue(highByte ? MBR_FM_17_26 : MBR_FM_1_16, bitIndex);
            return value;
        }

        public static void SetWellGroupY(ref short MBR_FM_1_16, ref short MBR_FM_17_26, WellGroup wg, bool isY)
        {
            int bitIndex = WellGroupUtil.WellGroupXYDirection[wg];
            bool highByte = bitIndex >= 16;
            if (highByte)
                bitIndex -= 16;

            if (highByte)
            {
                MBR_FM_17_26 = DeviceDataUtil.SetBitValue(MBR_FM_17_26, bitIndex, isY);
            }
            else
            {
                MBR_FM_1_16 = DeviceDataUtil.SetBitValue(MBR_FM_1_16, bitIndex, isY);
            }
        }
    }
}
