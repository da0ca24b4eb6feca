/*
 * Input validator that accepts only the digits 0 to 9. It appends each accepted digit to the end
 * of the text and advances pos by one.
 */
using UnityEngine;

namespace TMPro
{
    [System.Serializable]
    public class TMP_DigitValidator : TMP_InputValidator
    {
        // Custom text input validation function
        public override char Validate(ref string text, ref int pos, char ch)
        {
            if (ch >= '0' && ch <= '9')
            {
                text = text + ch;
                pos += 1;
                return ch;
            }

            // Returning char 0 rejects the character and leaves the text unchanged.
            return (char)0;
        }
    }
}
