/*
 * Checks a two-file sample script from end to end: running it, saving it and loading it back, its
 * block listings, the block references and following statements that blocks report, variable use,
 * number and text conversion, and the errors raised for bad saved data and bad lines. Blocks are
 * looked up by the main file's full path plus a label.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using StmParser;
using Xunit;

// The script is example/main.txt with example/lib.txt
public class ScriptTests
{
    static Script Load()
    {
        // The script files are expected beside the test binaries.
        return new Script(Path.Combine(AppContext.BaseDirectory, "main.txt"));
    }

    static StmBlock Bl(Script scr, string lbl)
    {
        return scr.bls[scr.main_path + lbl];
    }

    static void AssertRun(Script scr)
    {
        var ec = new StmBase.ExecutingContext();
        scr.Execute(ec);
        // The expected string fixes both the final values and the order in which ec.vars
        // enumerates them.
        Assert.Equal("n=3 name=Bob msg=Hello, Bob! calls=3 target=#l3 z=0.5",
            string.Join(" ", ec.vars.Select(v => v.Key + "=" + StmBase.ObjToStr(v.Value))));
    }

    [Fact]
    public void RunsJumpsCallsAndStartPos()
    {
        AssertRun(Load());
    }

    [Fact]
    public void SavedScriptLoadsBack()
    {
        var scr = Load();
        var ms = new MemoryStream();
        scr.Save(new BinaryWriter(ms));
        ms.Position = 0;
        var loaded = new Script(new BinaryReader(ms));
        AssertRun(loaded);
        // Listings are compared block by block in the order of bls, which the loaded script
        // rebuilds from the saved keys.
        Assert.Equal(scr.bls.Values.Select(b => b.ToString()), loaded.bls.Values.Select(b => b.ToString()));
    }

    [Fact]
    public void Listing()
    {
        var scr = Load();
        Assert.Equal("n=n+1 Objs={n}\nCall \"lib.txt\" [Const]\ntarget=\"#l\"+n StrChecks={n} Strs={n}\nJump target Objs={target}\n", Bl(scr, "#loop").ToString());
        Assert.Equal("y=x*3+1 NumChecks={x} Nums={x}\nJump \"main.txt#start\" [Const]\n", Bl(scr, "#sub").ToString());
        Assert.StartsWith("!StartPos [Const]\nn=0\n", Bl(scr, "#start").ToString());
        Assert.EndsWith("(n-1)/4 NumChecks={n} Nums={n}\nReturn [Const]\n", Bl(scr, "#l3").ToString());
        var sub = Bl(scr, "#sub");
        // An empty block placed after #sub leaves the listing of #sub unchanged.
        sub.next = new StmBlock(scr) { next = sub.next };
        Assert.Equal("y=x*3+1 NumChecks={x} Nums={x}\nJump \"main.txt#start\" [Const]\n", sub.ToString());
    }

    [Fact]
    public void FRefsAndNextStms()
    {
        var scr = Load();
        var refs = Bl(scr, "#loop").GetAllFRefs().ToList();
        Assert.Equal(3, refs.Count);
        Assert.Same(Bl(scr, "#loop"), refs[0].GetBlock(scr));
        Assert.Equal("lib.txt", Path.GetFileName(refs[1].GetBlock(scr).fname));
        Assert.IsType<DynamicStmBlockRef>(refs[2]);
        Assert.Equal(3, Bl(scr, "#start").EnumrNextStms().Count());
        // With #l3 leading back to #loop the count stays at 3, so the cycle adds no repeated
        // references.
        Bl(scr, "#l3").next = Bl(scr, "#loop");
        Assert.Equal(3, Bl(scr, "#loop").GetAllFRefs().Count());
    }

    [Fact]
    public void VarUsagesAndRewrites()
    {
        var scr = Load();
        var sub = Bl(scr, "#sub").stms[0];
        Assert.Single(sub.FindVarUsages("x"));
        Assert.Empty(sub.FindVarUsages("y"));
        Assert.True(sub.DoesRewriteVar("y"));
        Assert.False(sub.DoesRewriteVar("x"));
        Assert.False(scr.bls[scr.main_path].stms[1].DoesRewriteVar("x"));
    }

    [Fact]
    public void NumToInt()
    {
        Assert.Throws<CannotConvertToIntException>(() => StmBase.NumToInt(null, double.NaN));
        Assert.Throws<CannotConvertToIntException>(() => StmBase.NumToInt(null, 3e9));
        // Conversion cuts toward zero, so -2.7 gives -2.
        Assert.Equal(-2, StmBase.NumToInt(null, -2.7));
    }

    [Fact]
    public void ObjToStrIsInvariant()
    {
        // German culture writes 1,5, yet the result must use a dot; this also changes
        // CurrentCulture for the rest of the thread.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Assert.Equal("1.5", StmBase.ObjToStr(1.5));
        Assert.Equal("a b", StmBase.ObjToStr("a b"));
    }

    static void Run(string line, StmBase.ExecutingContext ec)
    {
        var bl = new StmBlock(null);
        bl.stms.Add(StmBase.FromString(bl, line, line.Split(' ')));
        bl.Seal();
        bl.Execute(ec);
    }

    [Fact]
    public void Errors()
    {
        var bls = new StmBlock[1];
        // Tag 9 is no statement type, and tag 2 reaches the directive loader, which rejects the
        // next byte. Tag 7 is no reference type, and static tag 1 with Int32 id 1 is out of range
        // for one block.
        Assert.Throws<InvalidStmTException>(() => StmBase.Load(new BinaryReader(new MemoryStream(new byte[] { 9 })), bls));
        Assert.Throws<InvalidStmTException>(() => StmBase.Load(new BinaryReader(new MemoryStream(new byte[] { 2, 0 })), bls));
        Assert.Throws<InvalidBlRefTException>(() => StmBlockRef.Load(new BinaryReader(new MemoryStream(new byte[] { 7 })), bls));
        Assert.Throws<InvalidStmBlIdException>(() => StmBlockRef.Load(new BinaryReader(new MemoryStream(new byte[] { 1, 1, 0, 0, 0 })), bls));
        // In order, these are an unknown operator, an unknown directive, no name, an empty
        // expression, an unclosed bracket, an unclosed quote and trailing text.
        foreach (var line in new[] { "Foo 1", "!Bar", "=1", "x=", "x=(1", "x=\"a", "x=1 $" })
            Assert.Throws<FormatException>(() => Run(line, new StmBase.ExecutingContext()));
        var ec = new StmBase.ExecutingContext();
        ec.vars["s"] = "a";
        // Multiplication forces s to be a number, which fails on a string, while + concatenates.
        Assert.Throws<InvalidCastException>(() => Run("x=s*2", ec));
        Run("x=s+2", ec);
        Assert.Equal("a2", ec.vars["x"]);
    }
}
