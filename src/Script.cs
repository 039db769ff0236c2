using System.Linq;
using System.Collections.Generic;
using System.IO;

using ExecutingContext = StmParser.StmBase.ExecutingContext;

namespace StmParser
{
    /// <summary>
    /// A whole script: the blocks of its main file and of every file that it names
    /// </summary>
    public class Script
    {
        public string main_path;
        public Dictionary<string, StmBlock> bls = new Dictionary<string, StmBlock>(); // by file's full path + label, in the order added

        public Script(string main_path)
        {
            this.main_path = Path.GetFullPath(main_path);
            GetBlock(this.main_path);
            // A static target adds its file's blocks to bls, so the loop also reads the files that it meets
            var read = new HashSet<string>();
            for (int i = 0; i < bls.Count; i++)
            {
                var fname = bls.Values.ElementAt(i).fname;
                if (read.Add(fname))
                    Read(fname);
            }
            foreach (var bl in bls.Values)
                bl.Seal();
        }

        public Script(BinaryReader br)
        {
            main_path = br.ReadString();
            var blocks = new StmBlock[br.ReadInt32()];
            for (int i = 0; i < blocks.Length; i++)
                blocks[i] = GetBlock(br.ReadString());
            foreach (var bl in blocks)
                bl.Load(br, blocks);
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(main_path);
            bw.Write(bls.Count);
            foreach (var key in bls.Keys)
                bw.Write(key);
            foreach (var bl in bls.Values)
                bl.Save(bw);
        }

        void Read(string fname)
        {
            var bl = GetBlock(fname);
            foreach (var line in File.ReadLines(fname))
                if (line.StartsWith("#"))
                    bl = bl.next = GetBlock(fname + line);
                else if (line.Trim() != "")
                {
                    var stm = StmBase.FromString(bl, line, line.Split(' '));
                    if (stm != null)
                        bl.stms.Add(stm);
                }
        }

        /// <summary>
        /// The block of a key of bls, added empty if it is not there yet
        /// </summary>
        internal StmBlock GetBlock(string key)
        {
            if (!bls.TryGetValue(key, out var bl))
            {
                int i = key.IndexOf('#');
                bls.Add(key, bl = new StmBlock(this) { fname = i < 0 ? key : key.Substring(0, i), lbl = i < 0 ? "" : key.Substring(i) });
            }
            return bl;
        }

        /// <summary>
        /// The key of a target named in the file from: "#label" in that file, or a file beside it with an optional #label
        /// </summary>
        internal static string FullName(string from, string name)
        {
            int i = name.IndexOf('#');
            var file = i < 0 ? name : name.Substring(0, i);
            return (file == "" ? from : Path.GetFullPath(file, Path.GetDirectoryName(from))) + name.Substring(file.Length);
        }

        public static string GetRelativePath(string from, string to)
        {
            return Path.GetRelativePath(Path.GetDirectoryName(from), to);
        }

        /// <summary>
        /// Runs from the block marked !StartPos, or else from the main file's first block
        /// </summary>
        public void Execute(ExecutingContext ec)
        {
            Run(bls.Values.FirstOrDefault(bl => bl.StartPos) ?? bls[main_path], ec);
        }

        /// <summary>
        /// Runs bl, then the block that a Jump chose, or else its next, until there is none
        /// </summary>
        internal static void Run(StmBlock bl, ExecutingContext ec)
        {
            while (bl != null)
            {
                bl.Execute(ec);
                bl = ec.jump ?? bl.next;
                ec.jump = null;
            }
        }
    }
}
