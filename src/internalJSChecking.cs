/*
 * Judges whether inflated stream data holds a long quoted string that follows a function or var
 * declaration. checkJS walks the bytes once: it finds function or var, reads a name, reaches the
 * matching delimiter, and then measures each quoted string after it. It returns true as soon as a
 * literal exceeds 150 characters. It returns false when the data ends first, or when no
 * declaration has started within about the first 500 bytes.
 */
using System;
using System.Text;

namespace PDF_FlateDecode
{
    /// <summary>
    /// Holds no fields, so each checkJS call starts from fresh local state.
    /// </summary>
    class internalJSChecking
    {

        public bool checkJS(byte[] stream)
        {
            ushort iState = 0; //Initial state
            ushort subState = 0;
            // The bytes that may end a declared name: ( for function, or ; and = for var. 0xFF
            // fills the unused slot for function.
            byte[] lastDelimiter = new byte[2];
            // Set to the quote that opened the current literal, so only the same kind of quote
            // closes it.
            Byte blockingCharacter = 0X22;
            byte prev = 0x00;
            int codeFragment = 0;
            // Counts every byte but is tested only in state 0. Once a declaration reaches state 6
            // the scan never returns to state 0, so the limit no longer applies.
            int iCounter = 0; //Counts how far we can go in a stream

            ASCIIEncoding asciiEncoding = new ASCIIEncoding();

            // The keywords include a trailing space, so function( with no space does not match.
            byte[] funcASCII = asciiEncoding.GetBytes("function ");
            byte[] FUNCASCII = asciiEncoding.GetBytes("FUNCTION ");
            byte[] varASCII = asciiEncoding.GetBytes("var ");
            byte[] VARASCII = asciiEncoding.GetBytes("VAR ");

            foreach (byte bt in stream)
            {

                switch (iState)
                {
                    case 0: //We are looking for keywords, function or var with associated variables
                        if (iCounter > 500) return false;
                        switch (bt)
                        {
                            case 0x46: //F
                            case 0x66: //f
                                iState = 1;
                                subState = 1;
                                break;
                            case 0x56: //V
                            case 0x76: //v
                                iState = 2;
                                subState = 1;
                                break;
                            default:
                                break;
                        }
                        break;
                    // On a mismatch the byte is re-examined by case 0. In text such as ffunction,
                    // the second f therefore starts a new match.
                    case 1: //We are looking for function keyword
                        if (funcASCII.Length == subState)
                        {
                            iState = 3;
                            lastDelimiter[0] = 0x28; //left parenthesis
                            lastDelimiter[1] = 0xFF; //dummy
                            // The byte after the keyword goes straight into case 3 as a possible
                            // first name character.
                            goto case 3;
                        }
                        else if ((funcASCII[subState] == bt) || (FUNCASCII[subState] == bt))
                        {
                            subState++;
                        }
                        else
                        {
                            iState = 0;
                            subState = 0;
                            goto case 0;
                        }


                        break;
                    // Example: var x = "abc" matches v, a, r and the space. Then x enters state 4,
                    // the next space moves to state 5, and = moves to state 6.
                    case 2:  //We are looking for var keyword
                        if (varASCII.Length == subState)
                        {
                            iState = 3;
                            lastDelimiter[0] = 0x3B; // ; semicolon
                            lastDelimiter[1] = 0x3D; //equal sign
                            goto case 3;
                        }
                        else if ((varASCII[subState] == bt) || (VARASCII[subState] == bt))
                        {
                            subState++;
                        }
                        else
                        {
                            iState = 0;
                            subState = 0;
                            goto case 0;
                        }
                        break;
                    // Spaces between the keyword and the name are skipped. Any other non-name byte
                    // abandons the declaration.
                    case 3:
                        //We are looking for first variable character (other than spaces)
                        if (validNameChar(bt))
                        {
                            iState = 4;
                        }
                        else if (!whiteChar(bt)) //Whitespace
                        {
                            iState = 0;
                            subState = 0;
                        }
                        break;
                    // A delimiter may come directly after the name or after whitespace via state
                    // 5. Any other character, such as a dot, abandons the declaration.
                    case 4:
                        //We are in the middle of function name or variable name
                        if (whiteChar(bt)) 
                        {
                            iState = 5;
                        }
                        else if ((bt == lastDelimiter[0]) || (bt == lastDelimiter[1]))
                        {
                            iState = 6;
                        }
                        else if (!validNameChar(bt))
                        {
                            iState = 0;
                            subState = 0;
                        }
                        break;
                    case 5:
                        //We are looking for delimiters now (after white space)
                        if ((bt == lastDelimiter[0]) || (bt == lastDelimiter[1]))
                        {
                            iState = 6;
                        }
                        else if (!whiteChar(bt))
                        {
                            iState = 0;
                            subState = 0;
                        }
                        break;
                    // A quote right after a letter is ignored, so an apostrophe inside a word such
                    // as don't does not open a literal. State 6 is never left for state 0, so
                    // every later quoted string is measured.
                    case 6:
                        //We are looking for starting character of JS code( " or ')
                        if ((bt == 0x22 || bt == 0x27) && !(isLetter(prev)))
                        {
                            blockingCharacter = bt; //0x22 or 0x27
                            iState = 7;
                            codeFragment = 0;
                        }
                        break;
                    // codeFragment is tested before the byte itself is examined. Once 151
                    // characters have been counted, the next byte returns true even if it is the
                    // closing quote. A literal of 150 or fewer characters sends control back to
                    // state 6.
                    case 7:
                        //We are in the middle of JS code
                        if (codeFragment > 150) return true; //Utmost code fragment usually varies from 0 - 100
                        else if (bt == blockingCharacter) iState = 6; //We have reached ending character
                        else codeFragment++;
                        break;
                    default:
                        break;
                }
                prev = bt;
                iCounter++;
            }
            return false;
        }
        private bool whiteChar(byte bt)
        {
            return (bt == 0x09 || bt == 0x0A || bt == 0x0D || bt == 0x20);
        }
        /// <summary>
        /// ASCII digits, letters and underscore are accepted; any other byte ends or rejects a
        /// name.
        /// </summary>
        private bool validNameChar(byte bt)
        {
            return !((bt < 0x30 || bt > 0x39) && (bt < 0x41 || bt > 0x5A) && (bt < 0x61 || bt > 0x7A) && bt != 0x5f);
        }
        /// <summary>
        /// True only for the ASCII letters A to Z and a to z.
        /// </summary>
        private bool isLetter(byte bt)
        {
            return !((bt < 0x41 || bt > 0x5A) && (bt < 0x61 || bt > 0x7A));
        }
    }
}
