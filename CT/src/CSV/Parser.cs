/*
 * Splits a byte stream of delimited text into fields using a table-driven state machine. Parse
 * classifies each byte, looks up the next state and action in dfa, and applies that action to a
 * StringBuilder and a result list. Fields come out in order with a null after each line break, so
 * the flat list can be regrouped into rows. Syntax picks comma or bar as the separator and counts
 * both characters. Test runs Parse on an ASCII string and compares the result with an expected
 * array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace CSV
{
    /// <summary>
    ///  class to parse Comma Separated Values streams 
    ///  yielding an entry at a time.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// The columns of dfa follow this declaration order because the table is indexed by (int)
        /// value. coma stands for the configured separator, whichever character that is.
        /// </summary>
        public enum chartype { eof, quote, cr, lf, coma, els };
        /// <summary>
        /// The rows of dfa follow this order. eof has no row because Parse stops as soon as it
        /// enters that state.
        /// </summary>
        public enum s { Begin, quoted, doubleq, cr, lf, coma, els, eof };
        public enum a { go, emit, add, emitend, addquoteadd, emitboth };

        /// <summary>
        /// Only ',' or '|' as separator is recognized. Both characters are counted on every Parse
        /// call whichever one is chosen, and the counts keep growing if the object is reused.
        /// </summary>
        public class Syntax
        {
            public char separator = ',';
            public int commasseen = 0;
            public int barsseen = 0;
        };

        /// <summary>
        /// One table cell: the state to enter and the action to apply for the current byte.
        /// </summary>
        public struct d
        {
            public s s;
            public a a;
            public d(s si, a ai) { s = si; a = ai; }
            public static d goeof { get { return new d(s.eof, a.go); } }
            public static d emit_eof { get { return new d(s.eof, a.emit); } }
            public static d goquote { get { return new d(s.quoted, a.go); } }
            public static d end_cr { get { return new d(s.cr, a.emitend); } }
            public static d emitboth_cr { get { return new d(s.cr, a.emitboth); } }
            public static d end_lf { get { return new d(s.lf, a.emitend); } }
            public static d emit_coma { get { return new d(s.coma, a.emit); } }
            public static d add_else { get { return new d(s.els, a.add); } }
            public static d godouble { get { return new d(s.doubleq, a.go); } }
            public static d add_quote { get { return new d(s.quoted, a.add); } }
            public static d emitboth_lf { get { return new d(s.lf, a.emitboth); } }
            public static d add_add_else { get { return new d(s.els, a.addquoteadd); } }
            public static d golf { get { return new d(s.lf, a.go); } }
        };


        /// <summary>
        /// Example: a,"b""c" followed by CRLF yields "a", b"c, null. The doubled quote adds one
        /// literal quote, and LF in state cr adds nothing, so CRLF gives a single null. A quote
        /// inside an unquoted field is kept as text, and text after a closing quote gets that quote
        /// prepended.
        /// </summary>
        public static d[][] dfa = new d[][]
         {
	        // eof   quote  cr     lf     coma        els
	        // If we see eof, then we emit. ---
	        new d[]{d.goeof, d.goquote, d.end_cr, d.end_lf, d.emit_coma, d.add_else},		// s.Begin
	        new d[]{d.emit_eof, d.godouble, d.add_quote, d.add_quote, d.add_quote, d.add_quote},	// s.quoted
	        new d[]{d.emit_eof, d.add_quote, d.emitboth_cr, d.emitboth_lf, d.emit_coma, d.add_add_else},	// s.doubleq
	        new d[]{d.goeof, d.goquote, d.end_cr, d.golf, d.emit_coma, d.add_else},	// s.cr
	        new d[]{d.goeof, d.goquote, d.end_cr, d.end_lf, d.emit_coma, d.add_else},	// s.lf
	        new d[]{d.emit_eof, d.goquote, d.emitboth_cr, d.emitboth_lf, d.emit_coma, d.add_else},	// s.coma
	        new d[]{d.emit_eof, d.add_else, d.emitboth_cr, d.emitboth_lf, d.emit_coma, d.add_else}	// s.els
         }; 

        /// <summary>
        /// Give me a stream, and I will return you a list of all its elements,
        /// with a null marking the end of each line.
        /// </summary>
        public static List<string> Parse(Stream m, Syntax syn)
        {

            List<string> list = new List<string>();

            s state = s.Begin;
            chartype ct = chartype.els;
            // At end of stream ch keeps the last byte, but no eof cell adds it.
            char ch = '\0';
            StringBuilder sb = new StringBuilder();
            for (; state != s.eof; )
            {
                // Each byte becomes a char with the same code, so a multi-byte UTF-8 character
                // becomes several chars.
                int x = m.ReadByte();
                if (x == -1) { ct = chartype.eof; }
                else
                {
                    ch = Convert.ToChar(x);
                    if (ch == '"') { ct = chartype.quote; }
                    else if (ch == '\r') { ct = chartype.cr; }
                    else if (ch == '\n') { ct = chartype.lf; }
                    else if (ch == ',')
                    {
                        syn.commasseen++;
                        // The non-chosen character of the pair is ordinary field text.
                        if (syn.separator == ch) ct = chartype.coma;
                        else ct = chartype.els;
                    }
                    else if (ch == '|')
                    {
                        syn.barsseen++;
                        if (syn.separator == ch) ct = chartype.coma;
                        else ct = chartype.els;
                    }
                    else ct = chartype.els;
                }

                d state_action = dfa[(int)state][(int)ct];

                switch (state_action.a)
                {
                    case a.add:
                        sb.Append(ch);
                        break;

                    case a.emit:
                        list.Add(sb.ToString());
                        sb.Remove(0, sb.Length);
                        break;

                    // A line break with no pending field, such as a blank line, adds a lone null.
                    case a.emitend:
                        list.Add(null);
                        break;

                    case a.emitboth:
                        list.Add(sb.ToString());
                        sb.Remove(0, sb.Length);
                        list.Add(null);
                        break;

                    case a.addquoteadd:
                        sb.Append('"');
                        sb.Append(ch);
                        break;
                }

                // Every eof column leads to s.eof, so the loop ends at the first end of stream.
                state = state_action.s;
            }
            // An empty stream gives an empty list. A final line with no line break has no null
            // after it. A separator just before the end adds a trailing empty string.
            return list;
        }

        public static bool Test(string rawdata, string[] expected)
        {
            // Encoding.ASCII turns characters outside ASCII into '?'.
            byte[] rd = Encoding.ASCII.GetBytes(rawdata);
            using (MemoryStream m = new MemoryStream(rd))
            {
                Syntax syn = new Syntax();
                List<string> acts = Parse(m, syn);
                if (acts.Count != expected.Length) return false;
                // String != compares values and null equals only null, so line-end markers must
                // sit at the same positions.
                for (int i = 0; i < acts.Count; i++) if (acts[i] != expected[i]) return false;
                return true;
            }
        }
    }
}
