/*
 * Converts 16-bit values to and from text: it reads, lists or sets single bits and parses numbers
 * in several bases. Each bit method renders the short as 16 base-2 digits, with bit 0 as the least
 * significant bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALVATRO.CommonLibrary {
    public class Helper {
        public static char GetBinaryValue ( short data, int bitValue ) {
            // Negative data comes out in two's complement, so the padded string has 16 digits.
            // Reversing it puts bit 0 first. Example: 5 gives "0000000000000101", so bit 0 is '1',
            // bit 1 is '0' and bit 2 is '1'.
            string bit = Convert.ToString ( data, 2 ).PadLeft ( 16, '0' );

            IEnumerable<char> dataBits = bit.ToCharArray ().Reverse ();
            if ( dataBits.Count () < bitValue ) {
                throw new Exception ( "Invalid Bit value you asked." );
            }
            char binary;
            if ( dataBits.Count () > 16 ) {
                binary = dataBits.ElementAt ( 16 + bitValue );
            } else {
                binary = dataBits.ElementAt ( bitValue );
            }

            return binary;
        }

        public static IEnumerable<char> ConvertToBinary ( short data ) {
            string bit = Convert.ToString ( data, 2 ).PadLeft ( 16, '0' );

            // These are the same digits GetBinaryValue reads, with bit 0 first. For data 6, list
            // elements 1 and 2 are '1'.
            List<char> dataBits = bit.ToCharArray ().Reverse ().ToList ();

            return dataBits;
        }

        public static Int16 GetShortValue ( string value ) {
            short returnValue = -1;
            bool validCheck = true;
            // The bases are tried in the order decimal, binary, hexadecimal. So "10" gives 10
            // rather than 2 or 16, and "1F" falls through to hex and gives 31. Text that no base
            // accepts throws, with the value in the message.
            try {
                returnValue = Convert.ToInt16 ( value );
                validCheck = true;
            } catch ( Exception ) {
                validCheck = false;
            }

            if ( !validCheck ) {
                // binary conversion
                try {
                    returnValue = Convert.ToInt16 ( value, 2 );
                    validCheck = true;
                } catch ( Exception ) {
                    validCheck = false;
                }
            }
            if ( !validCheck ) {
                // Hexadecimal conversion
                try {
                    returnValue = Convert.ToInt16 ( value, 16 );
                    validCheck = true;
                } catch ( Exception ) {
                    validCheck = false;
                }
            }
            if ( !validCheck ) {
                throw new Exception ( "Incorrect value :" + value );
            }
            return returnValue;
        }

        public static Int16 SetBinaryBit ( Int16 MBR_FLAGS0, int flagBit, Boolean flagValue ) {
            Int16 returnValue = 0;
            string bit = Convert.ToString ( MBR_FLAGS0, 2 ).PadLeft ( 16, '0' );

            char[] chars = bit.ToCharArray ();
            if ( chars.Length < flagBit ) {
                throw new Exception ( "Invalid Bit value you are setting." );
            }
            if ( chars.Length > 16 ) {
                // The digit for bit flagBit sits at index 15 - flagBit of the 16-character string.
                // Example: flags 0, flagBit 3, true gives 8. flagBit 15 gives -32768, since 16
                // base-2 digits parse back as two's complement.
                bit = bit.Remove ( ( chars.Length - 1 ) - flagBit, 1 );
                bit = bit.Insert ( ( chars.Length - 1 ) - flagBit, flagValue ? "1" : "0" );
            } else {
                bit = bit.Remove ( ( chars.Length - 1 ) - flagBit, 1 );
                bit = bit.Insert ( ( chars.Length - 1 ) - flagBit, flagValue ? "1" : "0" );
            }

            returnValue = Convert.ToInt16 ( bit, 2 );

            return returnValue;
        }
    }
}
