/*
 * Finds a "Pal6_Data" folder in the working directory and builds the path to the
 * Assembly-CSharp.dll in its Managed subfolder. Patch saves a uniquely named backup of that file
 * and reads the assembly from the backup with Mono.Cecil. It then changes one method so a static
 * field is stored as zero and writes the result over the original path. Errors at each stage are
 * printed, and the console waits for Enter.
 */
using System;
using System.IO;
using System.Linq;

using Mono.Cecil;
using Mono.Cecil.Cil;

namespace PAL6
{
    static class Program
    {
        /// <summary>
        /// Only prints, so Patch keeps going after a missing-file message.
        /// </summary>
        private static void Fail(string reason)
        {
            Console.WriteLine(reason);
        }

        [STAThread]
        static void Main()
        {
            try
            {
                string curDir = Directory.GetCurrentDirectory();
            // GetDirectories returns full paths, and Path.Combine keeps a rooted second argument,
            // so the path built below starts from pal6Dirs[0] itself.
            string[] pal6Dirs = Directory.GetDirectories(curDir, "Pal6_Data", SearchOption.TopDirectoryOnly);
            if (pal6Dirs.Length == 0)
            {
                Console.WriteLine("请将本程序放到与游戏执行文件同目录再运行!");
                Console.ReadLine();
                return;
            }
            string file = Path.Combine(Path.Combine(Path.Combine(curDir, pal6Dirs[0]), "Managed"), "Assembly-CSharp.dll");
            try
            {
                if (File.Exists(file))
                {
                    try
                    {
                        Patch(file);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Console.ReadLine();
                    }
                }
                else
                {
                    Console.WriteLine(string.Format("{0}文件不存在！", file));
                    Console.ReadLine();
                    return;
                }
            }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.ReadLine();
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadLine();
            }
        }
        
        private static void Patch(string file)
        {
            FileInfo info = new FileInfo(file);
            
            string backup = info.FullName + ".Original";
            if (!info.Exists)
            {
                Fail("File does not exist.");
            }

            // If "X.Original" exists, the loop tries "X.Original1", "X.Original2", and so on until
            // a name is free, so earlier backups are never overwritten.
            if (File.Exists(backup))
            {
                int i = 1;
                string backupBase = backup;
                while (File.Exists(backup))
                {
                    backup = backupBase + i++;
                }
            }
            
            File.Copy(file, backup);

            DefaultAssemblyResolver assemblyResolver = new DefaultAssemblyResolver();
            assemblyResolver.AddSearchDirectory(info.DirectoryName);
            ReaderParameters rparam = new ReaderParameters
            {
                AssemblyResolver = assemblyResolver,
                ReadSymbols = false
            };
            // Reading from the backup rather than the target leaves the original path free for
            // Write to replace.
            AssemblyDefinition assemblyDefinition = AssemblyDefinition.ReadAssembly(backup, rparam);

            foreach (TypeDefinition typeDefinition in
                assemblyDefinition.MainModule.Types)
            {
                switch (typeDefinition.FullName)
                {
                    case "SoftStar.Langue":
                        {
                            // If no such method exists, this yields null, the next line throws,
                            // and Main prints the exception message.
                            MethodDefinition methodDefinition = typeDefinition.Methods.FirstOrDefault(
                                m => m.Name == "get_CurLangue_from_config");
                            for (int i = 0; i < methodDefinition.Body.Instructions.Count; i++)
                            {
                                Instruction instruction = methodDefinition.Body.Instructions[i];
                                // The field is matched on the operand's text, which includes the
                                // field type and its declaring type.
                                if (instruction.OpCode == OpCodes.Stsfld && (instruction.Operand.ToString()
                                    .Contains("System.UInt32 SoftStar.Langue::PalLangueFromSteam")))
                                {
                                    // Turns the instruction before the store into a push of the
                                    // constant 0, so the field is assigned zero. This relies on
                                    // that single instruction supplying the stored value.
                                    Instruction prev = instruction.Previous;
                                    prev.OpCode = OpCodes.Ldc_I4_0;
                                }

                            }
                        }

                        break;
                }
            }

            assemblyDefinition.Write(file);
            // Releases the backup, which the assembly was read from, before waiting for Enter.
            assemblyDefinition.Dispose();

            Console.WriteLine("补丁修改成功！备份文件为：\r\n" + backup);

            Console.ReadLine();
        }
    }
}
