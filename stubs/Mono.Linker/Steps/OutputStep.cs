// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    // Writes the linked (and saved) assemblies, copies the copied ones with their symbols and config, skips the
    // skipped ones and deletes the deleted ones from the output directory.
    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
        }

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            var directory = Context.OutputDirectory;
            switch (Annotations.GetAction(assembly))
            {
                case AssemblyAction.Link:
                case AssemblyAction.AddBypassNGen:
                case AssemblyAction.AddBypassNGenUsed:
                case AssemblyAction.Save:
                    RemoveResources(assembly);
                    WriteAssembly(assembly, directory, GetWriterParameters(assembly));
                    break;
                case AssemblyAction.Copy:
                    CopyAssembly(assembly, directory);
                    break;
                case AssemblyAction.Delete:
                    DeleteAssembly(assembly, directory);
                    break;
            }
        }

        // An assembly written over the file it was read from is first written elsewhere and then moved in place,
        // so that what is still read lazily from the old file stays readable.
        protected virtual void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            var target = GetAssemblyFileName(assembly, directory);
            if (!IsSameFile(assembly.MainModule.FileName, target))
            {
                assembly.Write(target, writerParameters);
                return;
            }

            var targetDirectory = Path.GetDirectoryName(Path.GetFullPath(target));
            var temporary = Path.Combine(targetDirectory, Path.GetRandomFileName());
            Directory.CreateDirectory(temporary);
            try
            {
                assembly.Write(Path.Combine(temporary, Path.GetFileName(target)), writerParameters);
                foreach (var file in Directory.GetFiles(temporary))
                {
                    var destination = Path.Combine(targetDirectory, Path.GetFileName(file));
                    if (File.Exists(destination))
                        File.Delete(destination);
                    File.Move(file, destination);
                }
            }
            finally
            {
                Directory.Delete(temporary, true);
            }
        }

        protected virtual void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            var source = assembly.MainModule.FileName;
            if (string.IsNullOrEmpty(source))
            {
                WriteAssembly(assembly, directory, GetWriterParameters(assembly));
                return;
            }

            var target = GetAssemblyFileName(assembly, directory);
            if (IsSameFile(source, target))
                return;

            File.Copy(source, target, true);
            // Symbol files are copied here whether or not Context.LinkSymbols is set, while Mono's
            // OutputStep copies a copied assembly's symbols only when symbol linking is on.
            CopyIfExists(Path.ChangeExtension(source, ".pdb"), Path.ChangeExtension(target, ".pdb"));
            CopyIfExists(source + ".mdb", target + ".mdb");
            CopyIfExists(source + ".config", target + ".config");
        }

        protected virtual void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            var target = GetAssemblyFileName(assembly, directory);
            if (File.Exists(target))
                File.Delete(target);
        }

        protected virtual string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            return Path.Combine(directory, assembly.MainModule.Name);
        }

        WriterParameters GetWriterParameters(AssemblyDefinition assembly)
        {
            var writeSymbols = Context.LinkSymbols && assembly.MainModule.HasSymbols;
            return new WriterParameters
            {
                WriteSymbols = writeSymbols,
                SymbolWriterProvider = writeSymbols ? new DefaultSymbolWriterProvider() : null,
            };
        }

        void RemoveResources(AssemblyDefinition assembly)
        {
            var names = Annotations.GetResourcesToRemove(assembly);
            if (names == null)
                return;

            foreach (var module in assembly.Modules)
            {
                foreach (var resource in module.Resources.Where(r => names.Contains(r.Name)).ToList())
                    module.Resources.Remove(resource);
            }
        }

        static void CopyIfExists(string source, string target)
        {
            if (File.Exists(source))
                File.Copy(source, target, true);
        }

        static bool IsSameFile(string source, string target)
        {
            return !string.IsNullOrEmpty(source) && string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.Ordinal);
        }
    }
}
