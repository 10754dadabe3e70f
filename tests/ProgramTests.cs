/*
 * Runs the built patcher as a child process in fresh temporary folders and checks what it prints
 * and what it leaves on disk. Game lays out the Pal6_Data/Managed folder with a library's bytes,
 * then Start or Run launch the program there; Run closes input first so the program cannot block
 * on a read. The patch test reads the result back with Mono.Cecil and also loads both libraries
 * with reflection to compare the getter's value before and after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace PAL6
{
    public class ProgramTests
    {
        // Starts the built program as its users do: in the given folder.
        private static Process Start(string dir)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PAL6.dll"));
            return Process.Start(start);
        }

        // Runs the built program with standard input closed.
        private static string Run(string dir)
        {
            using Process process = Start(dir);
            // Closing input before reading output means any read of input by the program gets end
            // of stream instead of waiting, so ReadToEnd can finish.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static string NewFolder()
        {
            return Directory.CreateTempSubdirectory().FullName;
        }

        // A game folder whose library holds the given bytes; returns the library's path.
        private static string Game(string dir, byte[] library)
        {
            string managed = Directory.CreateDirectory(Path.Combine(dir, "Pal6_Data", "Managed")).FullName;
            string file = Path.Combine(managed, "Assembly-CSharp.dll");
            File.WriteAllBytes(file, library);
            return file;
        }

        private static byte[] StandIn()
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"));
        }

        private static object CurLangue(byte[] library)
        {
            // Each call loads a separate copy of the bytes, so the static field starts at 0 every
            // time; GetValue(null) works because the property is static.
            return Assembly.Load(library).GetType("SoftStar.Langue").GetProperty("CurLangue_from_config").GetValue(null);
        }

        [Fact]
        public void NoGameFolderAsksToRunBesideTheGame()
        {
            string dir = NewFolder();
            Assert.Contains("请将本程序放到与游戏执行文件同目录再运行!", Run(dir));
            // A folder with no game layout must be left untouched: no backup or other entry may
            // appear.
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
        }

        [Fact]
        public void MissingLibraryIsNamed()
        {
            string dir = NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "Pal6_Data"));
            string file = Path.Combine(dir, "Pal6_Data", "Managed", "Assembly-CSharp.dll");
            Assert.Contains(file + "文件不存在！", Run(dir));
        }

        [Fact]
        public void PatchMakesEveryStoreZeroAndKeepsABackup()
        {
            byte[] original = StandIn();
            string dir = NewFolder();
            string file = Game(dir, original);

            string output = Run(dir);

            Assert.Contains("补丁修改成功！", output);
            Assert.Contains(file + ".Original", output);
            Assert.Equal(original, File.ReadAllBytes(file + ".Original"));
            MethodDefinition getter = AssemblyDefinition.ReadAssembly(file).MainModule.GetType("SoftStar.Langue")
                .Methods.Single(m => m.Name == "get_CurLangue_from_config");
            Instruction[] stores = getter.Body.Instructions
                .Where(i => i.OpCode == OpCodes.Stsfld && ((FieldReference)i.Operand).Name == "PalLangueFromSteam").ToArray();
            // The getter has one store per branch, so both must be rewritten for the value to be 0
            // on every path.
            Assert.Equal(2, stores.Length);
            Assert.All(stores, s => Assert.Equal(OpCodes.Ldc_I4_0, s.Previous.OpCode));
            // Unpatched: the field starts at 0, so the first branch stores 2 and 2 is returned.
            Assert.Equal(2u, CurLangue(original));
            // Patched: the first branch now stores 0, so 0 is returned.
            Assert.Equal(0u, CurLangue(File.ReadAllBytes(file)));
        }

        [Fact]
        public void BackupIsReleasedWhileWaitingForEnter()
        {
            string dir = NewFolder();
            string backup = Game(dir, StandIn()) + ".Original";
            using Process process = Start(dir);
            string line;
            // Reads until the backup path is printed, or stops at end of output so the test cannot
            // hang.
            do
            {
                line = process.StandardOutput.ReadLine();
            }
            while (line != null && line != backup);

            // Lists the targets of the process's open file descriptors through /proc, which exists
            // only on Linux, while the program is still waiting for input.
            string[] open = Directory.EnumerateFileSystemEntries($"/proc/{process.Id}/fd")
                .Select(fd => new FileInfo(fd).LinkTarget).ToArray();
            process.StandardInput.Close();
            process.WaitForExit();
            Assert.Equal(backup, line);
            Assert.DoesNotContain(backup, open);
        }

        [Fact]
        public void SecondRunKeepsTheFirstBackup()
        {
            string dir = NewFolder();
            string file = Game(dir, StandIn());
            Run(dir);
            byte[] first = File.ReadAllBytes(file + ".Original");

            // With a backup already present, the second run prints a new name ending in 1 and
            // leaves the first backup's bytes alone.
            Assert.Contains(file + ".Original1", Run(dir));
            Assert.Equal(first, File.ReadAllBytes(file + ".Original"));
        }

        [Fact]
        public void LibraryThatIsNoAssemblyIsLeftAsItWas()
        {
            byte[] text = Encoding.ASCII.GetBytes("not an assembly");
            string dir = NewFolder();
            string file = Game(dir, text);
            // The message Cecil gives for the same bytes is what the program is expected to print.
            string message = Assert.ThrowsAny<Exception>(() => AssemblyDefinition.ReadAssembly(new MemoryStream(text))).Message;

            Assert.Contains(message, Run(dir));
            Assert.Equal(text, File.ReadAllBytes(file));
        }
    }
}
