/*
 * Scans a PDF file byte by byte with one state machine and prints one verdict: High risk, Medium
 * risk, Low risk or Clean. Main validates the single argument, then checkPDF reads the file in 256
 * KB chunks. The state variables live outside the read loop, so a keyword split across two chunks
 * is still matched. Keyword matches drive the flow. FlateDecode stream bodies are collected,
 * inflated and passed to internalJSChecking.checkJS. Runs of #XX escapes are counted, and
 * JavaScript, Title, Author and Subject entries set flags. A High risk finding returns at once;
 * otherwise the flags choose the verdict once the file has been read.
 */
using System;

using System.IO;
using System.IO.Compression;
using System.Text;

namespace PDF_FlateDecode
{
    class Program
    {
        /// <summary>
        /// Capacity of compressedStream and the limit compressedCount is tested against. A
        /// FlateDecode body that reaches this size is dropped, and state 17 skips the rest of it up
        /// to endstream.
        /// </summary>
        private static ushort streamSize = 8192; // 8 KB, This is need because some malicious code fragments are stored with size greater than 3 KB.
        /// <summary>
        /// Number of back-to-back #XX escapes that is still tolerated; the eleventh contiguous
        /// escape makes checkPDF print High risk and stop.
        /// </summary>
        private static ushort HEX_CHARACTER_COUNT = 10; //Utmost count of contiguous hex data in a PDF object
        /// <summary>
        /// Requires exactly one argument naming an existing file. Any exception that escapes
        /// checkPDF is printed as a detection error instead of a verdict.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: PDF_FlateDecode.exe abc.pdf");
                return;
            }
            if (!File.Exists(args[0]))
            {
                Console.WriteLine("File not found..");
                return;
            }

            try
            {
                checkPDF(args[0]);
            }
            catch
            {
                Console.WriteLine("Error in detection.");
            }
        }
        /// <summary>
        /// state selects which keyword or value is being matched, and subState is the index of the
        /// next expected character within that keyword. A mismatch usually falls back to state 0,
        /// which dispatches on the first letter of the next keyword.
        /// </summary>
        private static void checkPDF(string fileName)
        {
            using FileStream fs = File.OpenRead(fileName);

            // Receives the raw body of the current FlateDecode stream. It also receives the
            // trailing endstream keyword, because states 2 and 6 keep storing bytes while they
            // match it.
            byte[] compressedStream = new byte[streamSize];
            ushort compressedCount = 0;
            ushort state = 0;
            ushort subState = 0;

            ASCIIEncoding asciiEncoding = new ASCIIEncoding();

            // Each keyword has two spellings. A byte matches when it equals either spelling at the
            // current subState index; there is no general case folding.
            byte[] flatedecode = asciiEncoding.GetBytes ("flatedecode");
            byte[] FLATEDECODE = asciiEncoding.GetBytes("FLATEDECODE");
            byte[] stream = asciiEncoding.GetBytes("stream");
            byte[] STREAM = asciiEncoding.GetBytes("STREAM");
            byte[] endstream = asciiEncoding.GetBytes("endstream");
            byte[] ENDSTREAM = asciiEncoding.GetBytes("ENDSTREAM");
            byte[] js = asciiEncoding.GetBytes("javascript");
            byte[] JS = asciiEncoding.GetBytes("JAVASCRIPT");
            byte[] title = asciiEncoding.GetBytes("title");
            byte[] TITLE = asciiEncoding.GetBytes("TITLE");
            byte[] author = asciiEncoding.GetBytes("author");
            byte[] AUTHOR = asciiEncoding.GetBytes("Author");
            byte[] subject = asciiEncoding.GetBytes("subject");
            byte[] SUBJECT = asciiEncoding.GetBytes("SUBJECT");

            // readDataState records which key led into states 12 and 13: 0 for Title, 1 for
            // Author, 2 for Subject. lastDelimiter is the byte expected to close that key's value.
            ushort readDataState = 0;
            byte lastDelimiter = 0;
            byte hexPrev = 0x00;
            // These four flags decide the final verdict when no High risk return has happened.
            bool bJSFound = false;
            bool bTitleFound = false;
            bool bAuthorFound = false;
            bool bSubjectFound = false;
            
            int length = 0;
            ushort hexcharCount = 0;
            byte[] buffer = new byte[256*1024]; //256 KB buffer

            // The loop continues only while the previous read filled the whole buffer, so a
            // shorter read ends the scan.
            do
            {
                length = fs.Read(buffer, 0, buffer.Length);
                for (int index = 0; index < length; index++)
                {
                    byte bt = buffer[index];
                    switch (state)
                    {
                        case 0:
                            // Any byte other than # seen in state 0 clears the count, so only
                            // escapes written back to back, such as #4A#61#76, add up. States 14
                            // and 15 never clear it.
                            if (bt != 0x23) hexcharCount = 0; //Only contiguous hex values are counted
                            // The first letter of a watched keyword enters that keyword's state
                            // with subState 1, because index 0 counts as already matched. An s
                            // goes to the Subject state, which also detects a plain stream
                            // keyword.
                            switch (bt)
                            {
                                case 0x41: //'A'
                                case 0x61: //'a'
                                    state = 10; // Author
                                    subState = 1;
                                    break;
                                case 0x46: //'F'
                                case 0x66: //'f'
                                    state = 4; //"Flate" Filter
                                    subState = 1;
                                    break;
                                case 0x4A: //'J'
                                case 0x6A: //'j'
                                    state = 7; // JavaScript
                                    subState = 1;
                                    break;
                                case 0x53: //'S'
                                case 0x73: //'s'
                                    state = 11; // Subject
                                    subState = 1;
                                    break;
                                case 0x54: //'T'
                                case 0x74: //'t'
                                    state = 9; // Title
                                    subState = 1;
                                    break;
                                case 0x23: //'#'
                                    // # starts a PDF name escape, and state 14 then expects two
                                    // hex digits.
                                    state = 14; // Hex value,SinCos may use #48
                                    break;
                            }
                            break;

                        // Reached after FlateDecode has matched. It waits as long as needed for an
                        // s or S, and then state 5 matches the rest of stream.
                        case 1:
                            if (stream[subState] == bt || STREAM[subState] == bt)
                            {
                                state = 5;
                                subState++;
                            }
                            break;

                        // Stores the compressed body. A byte equal to endstream[subState]
                        // (subState is 0 here, so e or E) moves to state 6 but is still stored
                        // below.
                        case 2:
                            if (endstream[subState] == bt || ENDSTREAM[subState] == bt)
                            {
                                state = 6;
                                subState++;
                            }

                            // A body that has filled the buffer is abandoned without
                            // decompression. State 17 then discards bytes until endstream.
                            if (compressedCount >= streamSize)
                            {
                                compressedCount = 0;
                                state = 17;
                                subState = 0;
                            }

                            else
                            {
                                //Need to skip CRLF at the begning of the stream
                                if ((compressedCount > 0) || (bt != 0x0D && bt != 0x0A))
                                    compressedStream[compressedCount++] = bt;
                            }

                            break;
                        // Matches flatedecode from its second letter. Once all 11 letters have
                        // matched, the following byte is consumed without a test and the search
                        // for stream begins.
                        case 4:
                            if (flatedecode.Length == subState)
                            {
                                state = 1;
                                subState = 0;
                            }
                            else if ((flatedecode[subState] == bt) || (FLATEDECODE[subState] == bt))
                            {
                                subState++;        
                            }
                            else
                            {
                                state = 0;
                                subState = 0;
                            }
                            break;
                        // Completes stream after its first letter. The byte right after the
                        // keyword is consumed without being stored, and collection starts in state
                        // 2. A mismatch returns to state 1 rather than 0, so the FlateDecode
                        // context is kept.
                        case 5:
                            if (stream.Length == subState)
                            {
                                state = 2;
                                subState = 0;
                            }
                            else if (stream[subState] == bt || STREAM[subState] == bt)
                            { 
                                subState++;
                            }
                            else
                            {
                                state = 1;
                                subState = 0;
                            }

                            break;

                        // Matches the rest of endstream while still storing each byte. A byte that
                        // breaks the match sends control back to state 2, and the partial keyword
                        // remains in the buffer as body data.
                        case 6:
                            if (endstream.Length == subState)
                            {
                                //Utmost care should be taken while deciding last delimiter and it should be among root tags
                                state = 0;
                                subState = 0;
                                // Steps back over the nine stored endstream bytes to the last body
                                // byte, then past any trailing CR or LF. Example: 100 body bytes
                                // plus endstream give compressedCount 109, so j starts at 99, the
                                // index of the final body byte.
                                int j = compressedCount-10;
                                while (j >= 0 && (compressedStream[j] == 0x0D || compressedStream[j] == 0x0A))
                                    j--;

                                MemoryStream decompressedStream = new MemoryStream();
                                
                                DeflateStream decompressedStreamFinal = new DeflateStream(
                                    new MemoryStream(compressedStream, 2, Math.Max(j-1, 0)), CompressionMode.Decompress);
                                // Cleared before decompressing, so the next FlateDecode stream
                                // fills from index 0 whatever happens here.
                                compressedCount = 0;
                                // A failure while inflating or checking is swallowed, and scanning
                                // resumes in state 0. Only a true result from checkJS ends the
                                // scan early.
                                try
                                {
                                    decompressedStreamFinal.CopyTo(decompressedStream);

                                    internalJSChecking jsChecker = new internalJSChecking();
                                    if (jsChecker.checkJS(decompressedStream.ToArray()))
                                    {
                                        Console.WriteLine("High risk");
                                         return;
                                    }
                                }
                                catch { }

                            }
                            else
                            {
                                if (compressedCount >= streamSize)
                                {
                                    compressedCount = 0;
                                    state = 0;
                                    subState = 0;
                                }

                                else
                                {
                                    compressedStream[compressedCount++] = bt;
                                }

                                if (endstream[subState] == bt || ENDSTREAM[subState] == bt)
                                {
                                    subState++;
                                }
                                else
                                {
                                    state = 2;
                                    subState = 0;
                                }
                            }
                            break;

                        // After the ten letters of javascript match, the next byte is consumed
                        // without a test and the flag is set. The flag only affects the final
                        // verdict.
                        case 7:
                            if (js.Length == subState)
                            {
                                state = 0;
                                subState = 0;
                                bJSFound = true;
                            }
                            else if (js[subState] == bt || JS[subState] == bt)
                            {
                                subState++;
                            }
                            else { state = 0; subState = 0; }
                            break;

                        // On a full match of title, control jumps into case 12 with the current
                        // byte. That byte is therefore already treated as the start of the value.
                        case 9:
                            if (title.Length == subState)
                            {
                                state = 12;
                                subState = 0;
                                readDataState = 0;
                                goto case 12;
                            }

                            else if ((title[subState] == bt) || (TITLE[subState] == bt))
                            {
                                subState++;
                            }
                            else { state = 0; subState = 0; }
                            break;

                        // Works like title, with readDataState 1. The second spelling is Author,
                        // so letters after the first match only in lowercase.
                        case 10:
                            if (author.Length == subState)
                            {
                                state = 12;
                                subState = 0;
                                readDataState = 1;
                                goto case 12;
                            }
                            else if ((author[subState] == bt) || (AUTHOR[subState] == bt))
                            {
                                subState++;
                            }
                            else { state = 0; subState = 0; }
                            break;

                        // A mismatch at the second letter that still fits stream (an s followed by
                        // t) switches to state 16, which matches stream from index 2. This is how
                        // a stream without a preceding FlateDecode is found and then skipped.
                        case 11:
                            if (subject.Length == subState)
                            {
                                state = 12;
                                subState = 0;
                                readDataState = 2;
                                goto case 12;
                            }
                            else if ((subject[subState] == bt) || (SUBJECT[subState] == bt))
                            {
                                subState++;
                            }
                            else
                            {
                                if (subState == 1 && (stream[subState] == bt || STREAM[subState] == bt))
                                {
                                    state = 16;
                                    subState++;
                                }
                                else { state = 0; subState = 0; }
                            }
                            break;

                        // Skips whitespace after the key, then expects a literal string opening
                        // with ( or a hex string opening with <. Any other value, such as a name
                        // or a reference, ends the match without setting a flag.
                        case 12:
                            //Data read phase
                            if (bt == '<')
                            {
                                lastDelimiter = 62; //'>';
                                state = 13;
                            }
                            else if (bt == '(')
                            {
                                lastDelimiter = 41; //')'
                                state = 13;
                            }
                            else if (!whiteChar(bt)) state =0; //White space is ignored
                            break;
                        
                        // A closing delimiter that comes straight away means an empty value and
                        // sets nothing. The first non-white byte inside sets the flag chosen by
                        // readDataState. Example: /Title (Report) sets bTitleFound, while /Title
                        // () does not.
                        case 13:
                            if (bt == lastDelimiter){ state =0; subState=0; }
                            else //Data read phase (last delimiter type depending upon value in CC readDataState)
                            {
                                if (!whiteChar(bt))
                                {
                                    state = 0;
                                    switch (readDataState)
                                    {
                                        case 0:
                                            bTitleFound = true;
                                            break;
                                        case 1:
                                            bAuthorFound = true;
                                            break;
                                        case 2:
                                            bSubjectFound = true;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            break;

                        // The byte after # must be a hex digit, otherwise the escape is abandoned
                        // without counting.
                        case 14: //Check for Hex values
                            if ((bt >= 0x30 && bt <= 0x39) || (bt >= 0x41 && bt <= 0x46) || (bt >= 0x61 && bt <= 0x66))
                            {
                                state = 15;       
                                hexPrev = bt;
                            }
                            else state = 0;
                            break;

                        // A second hex digit completes one escape and raises the count. Control
                        // always returns to state 0, where the next byte must be another # for the
                        // run to continue. Example: #41 written eleven times in a row reaches 11,
                        // which exceeds the limit of 10.
                        case 15: //Check for Hex values 
                            if ((hexPrev == 0x32 && bt == 0x30) || (bt >= 0x30 && bt <= 0x39) || (bt >= 0x41 && bt <= 0x46) || (bt >= 0x61 && bt <= 0x66)) //0 - 9, A - F, a - f
                            {
                                hexcharCount++;
                                if (hexcharCount > HEX_CHARACTER_COUNT)
                                {
                                    Console.WriteLine("High risk");
                                    return;
                                }
                            }
                            state = 0;
                            break;

                        // Finishes matching stream from subState 2. On success the body is skipped
                        // in state 17; on a mismatch the scan returns to state 0.
                        case 16: // This state is for Swf parsing special case, do not remove this state
                            if (stream.Length == subState)
                            {
                                state = 17;
                                subState = 0;
                            }
                            else if (stream[subState] == bt || STREAM[subState] == bt)
                            {
                                subState++;
                            }
                            else
                            {
                                state = 0;
                                subState = 0;
                            }
                            break;
                        // Discards bytes until endstream appears, so nothing inside the body is
                        // scanned for keywords. A partial match that breaks restarts the keyword
                        // from its first letter.
                        case 17: // This state is to parse the SWF background colour stream of a PDF
                            if (endstream.Length == subState)
                            {
                                state = 0;
                                subState = 0;
                            }
                            else if (endstream[subState] == bt || ENDSTREAM[subState] == bt)
                            {
                                subState++;
                            }
                            else
                                subState = 0;
                            break;
                        default:
                            break;
                    }
                }
                
            } while (length >= buffer.Length);

            // JavaScript alone gives Medium risk, and JavaScript together with any non-empty
            // Title, Author or Subject gives Low risk.
            if (!bJSFound)
                Console.WriteLine("Clean");
            else // bJSFound is true (PDF contains JS)
            {
                if (bTitleFound || bAuthorFound || bSubjectFound)
                    Console.WriteLine("Low risk");
                else
                    Console.WriteLine("Medium risk");
            }
        }

        /// <summary>
        /// Tab, line feed, carriage return and space count as whitespace.
        /// </summary>
        static bool whiteChar(byte bt)
        {
            return (bt == 0x09 || bt == 0x0A || bt == 0x0D || bt == 0x20);
        }
    }
}
