using System;

using StmParser;

// Loads the script file named by the only argument, runs it, and prints its variables and blocks
var scr = new Script(args[0]);
var ec = new StmBase.ExecutingContext();
scr.Execute(ec);
foreach (var v in ec.vars)
    Console.WriteLine(v.Key + " = " + StmBase.ObjToStr(v.Value));
foreach (var bl in scr.bls)
    Console.Write("--- " + bl.Key + "\n" + bl.Value);
