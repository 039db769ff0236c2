/*
 * Models a script as blocks of statements. Statements are built from text or read from a binary
 * stream, and each block is sealed into one multicast delegate that runs its statements' actions
 * in order. Binary loading reads a leading type byte and hands off to the matching subclass. Block
 * references resolve either to an index into a shared block array or to a name computed at run
 * time. Blocks chain through next: an unlabeled next is written inline after its owner, while a
 * labeled one is written as its position in the script's block collection. Load ends with Seal, so
 * Execute is usable only after loading or an explicit Seal.
 */
using NumberType = System.Double;
using PABCSystem;

using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using ExprParser;

using ExecutingContext = StmParser.StmBase.ExecutingContext;
using System.Numerics;

namespace StmParser
{
	/// <summary>
	/// Stores one executable statement. (many for optimized scripts)
	/// Statement could have:
	/// 1) effect on global (system) context
	/// 2) effect on current (player) context
	/// 3) effect on local object context
	/// </summary>
	public abstract partial class StmBase
	{
        public StmBlock bl;
        public Script scr;

        static internal System.Globalization.NumberFormatInfo nfi = new NumberFormatInfo();
        static internal List<Type> tps_lst = new List<Type>();

        /// <summary>
        /// Seal flattens these sequences across all statements of a block, so the order yielded
        /// here is the execution order.
        /// </summary>
        public abstract IEnumerable<Action<ExecutingContext>> GetCalc();
		public abstract bool IsSame( StmBase stm );
        public abstract void Save(System.IO.BinaryWriter bw);
        
        /// <summary>
        /// The type byte picks the subclass: 0 is an expression statement, 1 an operator, 2 a
        /// directive, and any other value throws; bls is the array that stored block indices refer
        /// to.
        /// </summary>
        public static StmBase Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            byte tp = br.ReadByte();
            switch (tp)
            {
                case 0:
                    return ExprStm.Load(br, bls);
                case 1:
                    return OperStmBase.Load(br, bls);
                case 2:
                    return DrctStmBase.Load(br, bls);
                default:
                    throw new InvalidStmTException(tp);
            }
        }

        /// <summary>
        /// The base yields nothing, so ResetExprDelegats, FindVarUsages and AddVarTypesComments see
        /// no expressions unless a subclass overrides this.
        /// </summary>
        public virtual IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[] {};
        }
        
        /// <summary>
        /// Seal calls this before combining delegates, so every expression's calc delegate is
        /// rebuilt first.
        /// </summary>
        public void ResetExprDelegats()
        {
            var expr_inds = GetAllExprs();
            foreach (var e in expr_inds)
                e.ResetCalc();
        }

        /// <summary>
        /// The base hands back this same instance, so the statement becomes shared with the new
        /// container.
        /// </summary>
        public virtual StmBase Copy(StmBlock container)
        {
            return this;
        }

        public virtual StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }
        /// <summary>
        /// Unless overridden, the object variable set ovn is ignored and ordinary optimization
        /// runs.
        /// </summary>
        public virtual StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Optimize(prev_bls, nvn, svn);
        }

        /// <summary>
        /// Only numeric variable names (n_vars_names) are matched, so a name used only as a string
        /// or object variable yields nothing.
        /// </summary>
        public IEnumerable<OptExprWrapper> FindVarUsages(string vn)
        {
            return GetAllExprs().Where(e => e.n_vars_names.Contains(vn));
        }
        
        public virtual bool DoesRewriteVar(string vn)
        {
            return false;
        }

        public static string ObjToStr(object o)
        {
            return OptExprBase.ObjToStr(o);
        }

        /// <summary>
        /// Text starting with "!" becomes a directive; otherwise par[0] is read, so par must be
        /// non-empty, and an "=" in it makes an expression statement, else an operator.
        /// </summary>
        public static StmBase FromString(StmBlock bl, string s, string[] par)
        {
            StmBase r;
            if (s.StartsWith("!"))
                r = DrctStmBase.FromString(bl, s, par);
            else if (par[0].Contains("="))
                r = new ExprStm(bl, s);
            else
                r = OperStmBase.FromString(bl, par);

            // A null from a factory is passed through without bl or scr being set.
            if (r == null)
                return null;

            r.bl = bl;
            // Reads bl.scr, so the block must already belong to a script.
            r.scr = bl.scr;
            return r;
        }

        public virtual void CheckSngDef()
        {
        }
        
        /// <summary>
        /// Each non-empty group is appended as " Name={a, b}" and empty groups are left out; the
        /// lists are not deduplicated, so two wrappers that both use numeric variable x give "
        /// Nums={x, x}".
        /// </summary>
        static public void AddVarTypesComments(StringBuilder res, IEnumerable<OptExprWrapper> oes)
        {
            var num_checks = oes.SelectMany(e => e.NumChecks.Keys).ToList();
            var str_checks = oes.SelectMany(e => e.StrChecks.Keys).ToList();
            var n_vars = oes.SelectMany(e => e.n_vars_names).ToList();
            var s_vars = oes.SelectMany(e => e.s_vars_names).ToList();
            var o_vars = oes.SelectMany(e => e.o_vars_names).ToList();

            if (num_checks.Count > 0)
            {
                res.Append(" NumChecks={" + num_checks[0]);
                foreach (var e in num_checks.Skip(1))
                    res.Append(", " + e);
                res.Append("}");
            }

            if (str_checks.Count > 0)
            {
                res.Append(" StrChecks={" + str_checks[0]);
                foreach (var e in str_checks.Skip(1))
                    res.Append(", " + e);
                res.Append("}");
            }

            if (n_vars.Count > 0)
            {
                res.Append(" Nums={" + n_vars[0]);
                foreach (var e in n_vars.Skip(1))
                    res.Append(", " + e);
                res.Append("}");
            }
            
            if (s_vars.Count > 0)
            {
                res.Append(" Strs={" + s_vars[0]);
                foreach (var e in s_vars.Skip(1))
                    res.Append(", " + e);
                res.Append("}");
            }

            if (o_vars.Count > 0)
            {
                res.Append(" Objs={" + o_vars[0]);
                foreach (var e in o_vars.Skip(1))
                    res.Append(", " + e);
                res.Append("}");
            }
        }

        static public void AddVarTypesComments(StringBuilder res, params OptExprWrapper[] oes)
        {
            AddVarTypesComments(res, oes.AsEnumerable());
        }

        /// <summary>
        /// NaN and infinity are rejected first because they have no integer value; the BigInteger
        /// cast truncates toward zero (2.9 gives 2, -2.9 gives -2), and a value such as 3e9 throws
        /// with the truncated number instead of wrapping.
        /// </summary>
        public static int NumToInt(object context, NumberType n)
        {
            if (double.IsNaN(n) || double.IsInfinity(n))
                throw new CannotConvertToIntException(context, n);

            BigInteger r = (BigInteger)n;

            if (r < int.MinValue || r > int.MaxValue)
                throw new CannotConvertToIntException(context, r);

            return (int)r;
        }
	}

    /// <summary>
    /// Reference to block used in container statements
    /// </summary>
    public abstract class StmBlockRef
    {
        /// <summary>
        /// Returns a block, if it static (known during compilation) or calculates it and searches for it
        /// </summary>
        public abstract StmBlock GetBlock(Script scr);
        /// <summary>
        /// Checks if similar, but individual references are equally bound somehow
        /// </summary>
        public abstract bool IsSame(StmBlockRef @ref);
        public abstract void Save(System.IO.BinaryWriter bw);
        
        /// <summary>
        /// Type 1 is a static reference followed by an Int32 block index, where -1 leaves bl null
        /// and any other out-of-range index throws; type 2 is a dynamic reference read as an
        /// InputSValue followed by a string; other bytes throw.
        /// </summary>
        public static StmBlockRef Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            byte tp = br.ReadByte();
            switch (tp)
            {
                case 1:
                    var r = new StaticStmBlockRef();
                    int id = br.ReadInt32();
                    if (id != -1)
                        if (id < 0 || id >= bls.Length)
                            throw new InvalidStmBlIdException(id, bls.Length);
                        else
                            r.bl = bls[id];
                    return r;
                case 2:
                    return new DynamicStmBlockRef(InputSValue.Load(br), br.ReadString());
                default:
                    throw new InvalidBlRefTException(tp);
            }
        }
        
        /// <summary>
        /// The base returns null rather than an action.
        /// </summary>
        public virtual Action<ExecutingContext> GetCalc()
        {
            return null;
        }

        public virtual StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public virtual StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }
        
        public virtual IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[] {};
        }
    }

    /// <summary>
    /// section of script statements
    /// </summary>
	public sealed class StmBlock
    {
        public Script scr;
        public string fname;
        public string lbl;
        public bool StartPos;
        public List<StmBase> stms;
        /// <summary>
        /// Continuation block; its lbl decides whether Save writes it inline (empty) or as an index
        /// (labeled).
        /// </summary>
        public StmBlock next; // static next is optimaly

        /// <summary>
        /// Built by Seal from this block's own statements only; running next is not part of it.
        /// </summary>
        public Action<ExecutingContext> Execute;
        
        public StmBlock(Script scr)
            : this()
        {
            this.scr = scr;
        }

        /// <summary>
        /// fname and lbl are still null here, so both always become "", and an empty lbl marks a
        /// block as an unlabeled continuation for Save, EnumrNextStms and ToString.
        /// </summary>
        protected internal StmBlock()
        {
            if (string.IsNullOrEmpty(fname))
                fname = "";
            if (string.IsNullOrEmpty(lbl))
                lbl = "";
            StartPos = false;

            stms = new List<StmBase>();
        }

        protected internal IEnumerable<Action<ExecutingContext>> GetCalcing(StmBase a)
        {
            return a.GetCalc();
        }

        static internal void _EmptyBlockExecute(StmBase.ExecutingContext ec)
        {
        }

        public void Seal()
        {
            // Init expression delegates
            foreach (var s in stms)
                s.ResetExprDelegats();

            // Delegate.Combine returns null for an empty array, which is why the empty action is
            // substituted below.
            Execute = Delegate.Combine(stms.SelectMany(GetCalcing).ToArray()) as Action<ExecutingContext>;

            if (Execute == null)
                Execute = _EmptyBlockExecute;
        }

		/// <summary>
		/// Reads in the same order Save writes: StartPos, statement count, statements, then a next
		/// marker where -1 means none, -2 means an unlabeled block follows inline in the stream,
		/// and any other value is an index into bls.
		/// </summary>
		public void Load(System.IO.BinaryReader br, StmBlock[] bls)
        {
            StartPos = br.ReadBoolean();

            int len = br.ReadInt32();
            stms = new List<StmBase>(len);
            for (int i = 0; i < len; i++)
            {
                StmBase stm = StmBase.Load(br, bls);
                stm.bl = this;
                stm.scr = scr;
                stms.Add(stm);
            }

            int bl_pos = br.ReadInt32();

            if (bl_pos != -1)
                if (bl_pos == -2)
                {
                    next = new StmBlock(scr);
                    // The inline block copies fname but keeps lbl "", so it is saved inline again.
                    next.fname = fname;
                    next.Load(br, bls);
                }
                else
                    if (bl_pos < 0 || bl_pos >= bls.Length)
                        throw new InvalidStmBlIdException(bl_pos, bls.Length);
                    else
                        next = bls[bl_pos];

            // Sealing last makes Execute reflect the statements just loaded.
            Seal();
        }

        public IEnumerable<StmBlockRef> GetAllFRefs(HashSet<StmBlock> seen = null)
        {
            // References from the next chain come first and this block's own statements follow.
            // The recursion follows labeled next blocks too, each block once, so a cycle of next
            // links ends.
            seen = seen ?? new HashSet<StmBlock> { this };
            if (next != null && seen.Add(next))
                foreach (var r in next.GetAllFRefs(seen))
                    yield return r;

            // Context jumps contribute their target_func and calls their next_func; other
            // statements add nothing.
            foreach (var s in stms)
                if (s is IContextJumpOper j)
                    yield return j.target_func;
                else if (s is ICallOper c)
                    yield return c.next_func;
        }

        /// <summary>
        /// Yields this block's statements, then those of each unlabeled next, stopping before the
        /// first labeled next, which counts as a separate entry point.
        /// </summary>
        public IEnumerable<StmBase> EnumrNextStms()
        {
            StmBlock cur = this;
            while (cur != null)
            {
                foreach (var s in cur.stms)
                    yield return s;

                if (cur.next != null && cur.next.lbl != "")
                    break;

                cur = cur.next;
            }
        }

        public string GetBodyString()
        {
            return (StartPos ? "!StartPos [Const]\n" : "") + stms.JoinIntoString("\n");
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            StmBase last_st = null;
            // Walks the same chain as EnumrNextStms; after the loop cur is the first labeled block
            // reached, or null.
            StmBlock cur = this;
            while (cur != null)
            {
                sb.Append(cur.GetBodyString());
                if (cur.stms.Count > 0)
                {
                    sb.Append("\n");
                    last_st = cur.stms[cur.stms.Count - 1];
                }

                cur = cur.next;
                if (cur == null)
                    break;
                if (cur.lbl != "")
                    break;
            }

            // A return or jump to the last printed block's next is added unless the last statement
            // is a context jump that is not also a call. For example, a block ending in a plain
            // expression prints "Return [Const]" when that next is null.
            if (last_st is ICallOper || !(last_st is IContextJumpOper))
            {
                if (cur == null)
                    sb.Append("Return [Const]");
                else
                    sb.Append(string.Concat("Jump \"", Script.GetRelativePath(scr.main_path, cur.fname + cur.lbl), "\" [Const]"));
                sb.Append("\n");
            }

            return sb.ToString();
        }

        public void SaveId(System.IO.BinaryWriter bw)
        {
            // Writes the zero-based position of this block among scr.bls.Values, which Load maps
            // back through bls, so both must list blocks in the same order; First throws if the
            // block is not in the collection.
            bw.Write(scr.bls.Values.Numerate(0).First(a => a.Item2 == this).Item1);
        }

        public void Save(System.IO.BinaryWriter bw)
        {
            bw.Write(StartPos);

            bw.Write(stms.Count);
            foreach (var s in stms)
                s.Save(bw);
            // -1 and -2 are the markers Load expects; a labeled next is written by position
            // instead.
            if (next == null)
                bw.Write(-1);
            else
                if (next.lbl == "")
                {
                    bw.Write(-2); // new SIMPLE block
                    next.Save(bw);
                }
                else
                    next.SaveId(bw);
        }
    }
}
