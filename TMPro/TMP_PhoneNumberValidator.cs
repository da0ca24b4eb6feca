/*
 * Input validator that builds a formatted phone number while digits are typed, for example "(123)
 * 456-7890". Non-digits are rejected. Each digit is appended to the end of the text, together with
 * any bracket, space or dash due at that length. Then pos is set to a fixed position for the new
 * length, whatever the caret was before.
 */
using UnityEngine;

namespace TMPro
{
    [System.Serializable]
    public class TMP_PhoneNumberValidator : TMP_InputValidator
    {
        // Custom text input validation function
        public override char Validate(ref string text, ref int pos, char ch)
        {
            Debug.Log("Trying to validate...");
            // Returning char 0 rejects the character and leaves text and pos unchanged.
            if (ch < '0' || ch > '9') return (char)0;

            var currentLength = text.Length;

            // The loop walks every index up to the current length. Earlier cases only overwrite
            // pos, so the append and the final pos come from the case that matches the current
            // length. With "(12" (length 3), cases 0 to 2 set pos, then case 3 produces "(123) "
            // and sets pos to 6.
            for (int i = 0; i < currentLength + 1; i++)
            {
                switch (i)
                {
                    case 0:
                        // Empty text is replaced by the opening bracket followed by the digit.
                        if (i == currentLength)
                            text = "(" + ch;

                        pos = 2;
                        continue;

                    case 1:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 2;
                        continue;

                    case 2:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 3;
                        continue;

                    case 3:
                        if (i == currentLength)
                            text = text + ch + ") ";

                        pos = 6;
                        continue;

                    case 4:
                        // Length 4 or 5 occurs when the ") " that case 3 adds is not fully
                        // present, so the missing part is inserted before the digit.
                        if (i == currentLength)
                            text = text + ") " + ch;

                        pos = 7;
                        continue;

                    case 5:
                        if (i == currentLength)
                            text = text + " " + ch;

                        pos = 7;
                        continue;

                    case 6:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 7;
                        continue;

                    case 7:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 8;
                        continue;

                    case 8:
                        // The third digit of the middle group also appends the dash, which moves
                        // pos straight to 10.
                        if (i == currentLength)
                            text = text + ch + "-";

                        pos = 10;
                        continue;

                    case 9:
                        if (i == currentLength)
                            text = text + "-" + ch;

                        pos = 11;
                        continue;

                    case 10:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 11;
                        continue;

                    case 11:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 12;
                        continue;

                    case 12:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 13;
                        continue;

                    case 13:
                        if (i == currentLength)
                            text = text + ch;

                        pos = 14;
                        continue;
                }
            }

            // With 14 or more characters, no case matches the last index. The text stays unchanged
            // and pos ends at 14, and the digit is still returned.
            return ch;
        }
    }
}
