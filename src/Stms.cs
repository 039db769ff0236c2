/*
 * Defines the statements that script blocks hold and the state they run against. Each statement
 * gives its work as a sequence of actions from GetCalc. An assignment stores an expression's value
 * in ec.vars. A Jump leaves its target in ec.jump for Script.Run to take after the block, while a
 * Call runs its target chain at once through a nested Script.Run. A target is either a block
 * resolved during parsing or a name calculated by an expression just before the operator runs.
 * Save writes tag 0 for an assignment and 1 for an operator, and block references write 1 when
 * static and 2 when dynamic.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using ExprParser;

using ExecutingContext = StmParser.StmBase.ExecutingContext;

namespace StmParser
{
    public abstract partial class StmBase
    {
        /// <summary>
        /// The state of a running script
        /// </summary>
        public class ExecutingContext
        {
            public Dictionary<string, object> vars = new Dictionary<string, object>(); // a double or a string each
            /// <summary>
            /// Script.Run reads this after each block and then clears it, so a choice never carries
            /// over into a later block.
            /// </summary>
            public StmBlock jump; // the block that a Jump chose to run next
        }
    }

    /// <summary>
    /// name=expression: sets the variable
    /// </summary>
    public class ExprStm : StmBase
    {
        public string name;
        public OptExprWrapper e;

        public ExprStm(StmBlock bl, string s)
        {
            // Only the first '=' splits the line; "=1" fails on the empty name and "x=" fails on
            // the empty expression.
            int i = s.IndexOf('=');
            name = s.Substring(0, i);
            if (name == "")
                throw new FormatException("No variable name: " + s);
            e = new OptExprWrapper(s.Substring(i + 1));
        }

        public static new StmBase Load(BinaryReader br, StmBlock[] bls)
        {
            // The saved text is "name=expression", so loading parses it again; the constructor
            // does not read the block.
            return new ExprStm(null, br.ReadString());
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)0);
            bw.Write(name + "=" + e.text);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // e.Calc must have been built by ResetCalc before this action runs.
            yield return ec => ec.vars[name] = e.Calc(ec);
        }

        public override bool IsSame(StmBase stm)
        {
            return stm is ExprStm s && s.name == name && s.e.text == e.text;
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new[] { e };
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vn == name;
        }

        public override string ToString()
        {
            return name + "=" + e;
        }
    }

    /// <summary>
    /// An operator on a target block: Jump or Call
    /// </summary>
    public abstract class OperStmBase : StmBase, IContextJumpOper
    {
        static readonly string[] names = { "Jump", "Call" };

        public StmBlockRef target_func { get; set; }

        byte Kind => (byte)(this is ICallOper ? 1 : 0); // the index in names

        static OperStmBase Create(int kind, object name)
        {
            if (kind == 0)
                return new JumpStm();
            if (kind == 1)
                return new CallStm();
            throw new FormatException("Unknown operator: " + name);
        }

        public static StmBase FromString(StmBlock bl, string[] par)
        {
            // A word that is not in names gives index -1, which Create rejects, as with "Foo 1".
            var r = Create(Array.IndexOf(names, par[0]), par[0]);
            var t = string.Join(" ", par.Skip(1));
            // Only text that is a single quoted name with no inner quote becomes static and is
            // resolved now through GetBlock. Text such as "a"+"b", or a bare variable, stays an
            // expression.
            if (t.Length > 1 && t[0] == '"' && t.IndexOf('"', 1) == t.Length - 1)
                r.target_func = new StaticStmBlockRef { bl = bl.scr.GetBlock(Script.FullName(bl.fname, t.Substring(1, t.Length - 2))) };
            else
                r.target_func = new DynamicStmBlockRef(new InputSValue(t), bl.fname);
            return r;
        }

        public static new StmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var kind = br.ReadByte();
            // The kind byte is also passed as the name, so an unknown kind shows its number in the
            // message.
            var r = Create(kind, kind);
            r.target_func = StmBlockRef.Load(br, bls);
            return r;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(Kind);
            target_func.Save(bw);
        }

        protected abstract void Run(ExecutingContext ec);

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // A dynamic target's name is calculated in its own action before Run, because GetBlock
            // reads the value that this action stores.
            var c = target_func.GetCalc();
            if (c != null)
                yield return c;
            yield return Run;
        }

        public override bool IsSame(StmBase stm)
        {
            // The concrete class must match as well, so a Jump and a Call to the same block
            // differ.
            return stm.GetType() == GetType() && ((OperStmBase)stm).target_func.IsSame(target_func);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return target_func.GetAllExprs();
        }

        public override string ToString()
        {
            return names[Kind] + " " + target_func;
        }
    }

    /// <summary>
    /// Jump target: the script goes on at the target block
    /// </summary>
    public class JumpStm : OperStmBase
    {
        protected override void Run(ExecutingContext ec)
        {
            // This only records the choice; Script.Run moves to that block after the current one.
            ec.jump = target_func.GetBlock(scr);
        }
    }

    /// <summary>
    /// Call target: runs the target block and its next chain, then goes on after the Call
    /// </summary>
    public class CallStm : OperStmBase, ICallOper
    {
        public StmBlockRef next_func => target_func;

        protected override void Run(ExecutingContext ec)
        {
            // The nested Run follows the target's next chain to its end and clears ec.jump after
            // each block. Jumps inside the callee therefore stay inside it, and the calling block
            // goes on with ec.jump null.
            Script.Run(target_func.GetBlock(scr), ec);
        }
    }

    /// <summary>
    /// Directives: !StartPos marks its block as the one the script starts from
    /// </summary>
    public abstract class DrctStmBase : StmBase
    {
        public static new StmBase FromString(StmBlock bl, string s, string[] par)
        {
            if (s != "!StartPos")
                throw new FormatException("Unknown directive: " + s);
            // Returning null means no statement is added; the block's flag carries the directive.
            bl.StartPos = true;
            return null;
        }

        public static new StmBase Load(BinaryReader br, StmBlock[] bls)
        {
            // No directive is kept as a statement, so there is no kind to read
            throw new InvalidStmTException(br.ReadByte());
        }
    }

    public interface IContextJumpOper
    {
        StmBlockRef target_func { get; }
    }

    public interface ICallOper
    {
        StmBlockRef next_func { get; }
    }

    /// <summary>
    /// A block known when the script is parsed
    /// </summary>
    public class StaticStmBlockRef : StmBlockRef
    {
        public StmBlock bl;

        public override StmBlock GetBlock(Script scr)
        {
            return bl;
        }

        public override bool IsSame(StmBlockRef @ref)
        {
            return @ref is StaticStmBlockRef r && r.bl == bl;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            // A missing block is saved as -1; otherwise the block's id is written, which loading
            // checks against the number of blocks.
            if (bl == null)
                bw.Write(-1);
            else
                bl.SaveId(bw);
        }

        public override string ToString()
        {
            // The path is relative to the main file's folder and keeps the label, giving for
            // example "lib.txt" [Const] or "main.txt#start" [Const].
            return "\"" + Script.GetRelativePath(bl.scr.main_path, bl.fname + bl.lbl) + "\" [Const]";
        }
    }

    /// <summary>
    /// A block whose name is calculated each time it is used
    /// </summary>
    public class DynamicStmBlockRef : StmBlockRef
    {
        public InputSValue name;
        public string fname;

        public DynamicStmBlockRef(InputSValue name, string fname)
        {
            this.name = name;
            this.fname = fname;
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return name.Calc;
        }

        public override StmBlock GetBlock(Script scr)
        {
            // The name last calculated is resolved against the statement's file. With target set
            // to "#l3" in main.txt, the key is main.txt's full path plus "#l3". A key that is not
            // in bls throws.
            return scr.bls[Script.FullName(fname, name.val)];
        }

        public override bool IsSame(StmBlockRef @ref)
        {
            // Refs are compared by expression text and file, not by any value calculated.
            return @ref is DynamicStmBlockRef r && r.name.e.text == name.e.text && r.fname == fname;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            name.Save(bw);
            bw.Write(fname);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new[] { name.e };
        }

        public override string ToString()
        {
            return name.e.ToString();
        }
    }

    /// <summary>
    /// A string calculated by an expression
    /// </summary>
    public class InputSValue
    {
        public OptExprWrapper e;
        public string val; // the text last calculated

        public InputSValue(string text)
        {
            e = new OptExprWrapper(text);
        }

        public static InputSValue Load(BinaryReader br)
        {
            return new InputSValue(br.ReadString());
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(e.text);
        }

        public void Calc(ExecutingContext ec)
        {
            // Numbers become invariant text, so 1.5 gives "1.5" under any culture.
            val = StmBase.ObjToStr(e.Calc(ec));
        }
    }

    public class InvalidStmTException : Exception
    {
        public InvalidStmTException(byte tp)
            : base("Invalid statement type: " + tp)
        {
        }
    }

    public class InvalidBlRefTException : Exception
    {
        public InvalidBlRefTException(byte tp)
            : base("Invalid block reference type: " + tp)
        {
        }
    }

    public class InvalidStmBlIdException : Exception
    {
        public InvalidStmBlIdException(int id, int count)
            : base("Invalid block id " + id + " of " + count + " blocks")
        {
        }
    }

    public class CannotConvertToIntException : Exception
    {
        public CannotConvertToIntException(object context, object n)
            : base("Cannot convert " + n + " to int in " + context)
        {
        }
    }
}
