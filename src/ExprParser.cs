/*
 * Parses arithmetic expression text into a tree of OptExprBase parts and turns that tree into a
 * delegate that calculates the expression against an ExecutingContext. Parsing is recursive
 * descent over one shared position: ParseSum handles + and -, ParseProduct handles * and /, and
 * ParseUnit handles the rest, so products bind tighter than sums. Each part gets a kind when it is
 * built. Build uses those kinds to decide where a number or a string must be forced, and records
 * each variable read under the kind that its place needs. Calc stays null until ResetCalc builds
 * it from the parsed root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using ExecutingContext = StmParser.StmBase.ExecutingContext;

namespace ExprParser
{
    /// <summary>
    /// One part of a parsed expression: a constant, a variable, or an operator on a (and b)
    /// </summary>
    public class OptExprBase
    {
        internal char op; // 'c' constant, 'v' variable, 'u' unary minus, or one of + - * /
        internal object val; // the constant, or the variable's name
        internal OptExprBase a, b;
        internal char kind; // what the part gives: 'n' a number, 's' a string, 'o' either

        internal OptExprBase(char op, object val, OptExprBase a, OptExprBase b)
        {
            this.op = op;
            this.val = val;
            this.a = a;
            this.b = b;
            // Kinds come from the children, which are built first. In "\"#l\"+n" the string
            // constant makes the sum 's'. In "n+1" the sum stays 'o', since n may hold either.
            // Every operator but + gives 'n'.
            if (op == 'c')
                kind = val is string ? 's' : 'n';
            else if (op == 'v')
                kind = 'o';
            else if (op != '+')
                kind = 'n';
            else if (a.kind == 's' || b.kind == 's')
                kind = 's';
            else
                kind = a.kind == 'n' && b.kind == 'n' ? 'n' : 'o';
        }

        public static string ObjToStr(object o)
        {
            if (o is double d)
                return d.ToString(CultureInfo.InvariantCulture);
            return (string)o;
        }
    }

    /// <summary>
    /// One expression, parsed from its text
    /// </summary>
    public class OptExprWrapper
    {
        public string text;
        public Func<ExecutingContext, object> Calc;

        /// <summary>
        /// These are the variables read where a number, a string or either is needed; one name can
        /// appear in more than one set.
        /// </summary>
        public HashSet<string> n_vars_names = new HashSet<string>();
        public HashSet<string> s_vars_names = new HashSet<string>();
        public HashSet<string> o_vars_names = new HashSet<string>();
        // The checked reads of variables, by name
        public Dictionary<string, Func<ExecutingContext, object>> NumChecks = new Dictionary<string, Func<ExecutingContext, object>>();
        public Dictionary<string, Func<ExecutingContext, object>> StrChecks = new Dictionary<string, Func<ExecutingContext, object>>();

        OptExprBase root;
        int pos;

        public OptExprWrapper(string text)
        {
            this.text = text;
            root = ParseSum();
            // Text left over after a full sum, as in "1 $", makes the whole expression malformed.
            if (Peek() != '\0')
                throw Bad();
        }

        /// <summary>
        /// The text with the comments on how its variables are read
        /// </summary>
        public override string ToString()
        {
            var res = new StringBuilder(text);
            StmParser.StmBase.AddVarTypesComments(res, this);
            return res.ToString();
        }

        public void ResetCalc()
        {
            // The root is built wanting 'o', so the final value is never forced to a kind.
            Calc = Build(root, 'o');
        }

        /// <summary>
        /// Files the variables that e reads and builds its delegate; want is the kind its place needs
        /// </summary>
        Func<ExecutingContext, object> Build(OptExprBase e, char want)
        {
            // Children of -, * and / must be numbers, and children of a string-kind + must be
            // strings. A + that may give either leaves its children as they are, and Add decides
            // at run time.
            char sub = e.op != '+' ? 'n' : e.kind == 's' ? 's' : 'o';
            var l = e.a == null ? null : Build(e.a, sub);
            var r = e.b == null ? null : Build(e.b, sub);
            var val = e.val;
            Func<ExecutingContext, object> f;
            switch (e.op)
            {
                case 'c':
                    f = ec => val;
                    break;
                case 'v':
                    // A variable that is not set reads as 0.0.
                    f = ec => ec.vars.TryGetValue((string)val, out var v) ? v : 0.0;
                    break;
                case 'u':
                    f = ec => -(double)l(ec);
                    break;
                case '-':
                    f = ec => (double)l(ec) - (double)r(ec);
                    break;
                case '*':
                    f = ec => (double)l(ec) * (double)r(ec);
                    break;
                case '/':
                    f = ec => (double)l(ec) / (double)r(ec);
                    break;
                default:
                    f = ec => Add(l(ec), r(ec));
                    break;
            }

            var g = f;
            // A part is wrapped only when its own kind differs from the one wanted. In "x*3", x is
            // 'o' in a place that wants 'n', so its read goes through ToNum and fails on a string.
            if (want == 'n' && e.kind != 'n')
                f = ec => ToNum(g(ec));
            else if (want == 's' && e.kind != 's')
                f = ec => OptExprBase.ObjToStr(g(ec));

            if (e.op == 'v')
            {
                var vn = (string)val;
                if (want == 'n')
                {
                    n_vars_names.Add(vn);
                    // Only one checked read is kept per name, because a later read of the same
                    // variable in the same kind of place overwrites the entry.
                    NumChecks[vn] = f;
                }
                else if (want == 's')
                {
                    s_vars_names.Add(vn);
                    StrChecks[vn] = f;
                }
                else
                    o_vars_names.Add(vn);
            }
            return f;
        }

        static object ToNum(object o)
        {
            if (o is double)
                return o;
            throw new InvalidCastException("Not a number: " + o);
        }

        static object Add(object x, object y)
        {
            // Two numbers add; any other pair concatenates their texts, so with s set to "a", s+2
            // gives "a2".
            if (x is double a && y is double b)
                return a + b;
            return OptExprBase.ObjToStr(x) + OptExprBase.ObjToStr(y);
        }

        FormatException Bad()
        {
            return new FormatException("Malformed expression: " + text);
        }

        char Peek()
        {
            // Only spaces are skipped, and '\0' marks the end of the text, which no rule accepts.
            while (pos < text.Length && text[pos] == ' ')
                pos++;
            return pos < text.Length ? text[pos] : '\0';
        }

        OptExprBase ParseSum()
        {
            var r = ParseProduct();
            // Each step makes the tree built so far the left child, so 1-2-3 parses as (1-2)-3.
            while (Peek() == '+' || Peek() == '-')
                r = new OptExprBase(text[pos++], null, r, ParseProduct());
            return r;
        }

        OptExprBase ParseProduct()
        {
            var r = ParseUnit();
            while (Peek() == '*' || Peek() == '/')
                r = new OptExprBase(text[pos++], null, r, ParseUnit());
            return r;
        }

        OptExprBase ParseUnit()
        {
            char c = Peek();
            // The peeked character is consumed here, and start keeps its position for the
            // substrings taken below.
            int start = pos++;
            if (c == '-')
                return new OptExprBase('u', null, ParseUnit(), null);
            if (c == '(')
            {
                var r = ParseSum();
                if (Peek() != ')')
                    throw Bad();
                pos++;
                return r;
            }
            if (c == '"')
            {
                // A string runs to the next quote, with no escapes. If there is none, IndexOf
                // gives -1 and pos becomes 0. For "\"ab\"" starting at 0, the closing quote is at
                // 3, so pos becomes 4 and the substring of length 2 from 1 is "ab".
                pos = text.IndexOf('"', pos) + 1;
                if (pos == 0)
                    throw Bad();
                return new OptExprBase('c', text.Substring(start + 1, pos - start - 2), null, null);
            }
            if (char.IsDigit(c))
            {
                // Digits and dots are taken together, so "1.2.3" reaches TryParse and fails; a
                // number cannot begin with a dot.
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                    pos++;
                if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d))
                    throw Bad();
                return new OptExprBase('c', d, null, null);
            }
            if (char.IsLetter(c) || c == '_')
            {
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                    pos++;
                return new OptExprBase('v', text.Substring(start, pos - start), null, null);
            }
            throw Bad();
        }
    }
}
