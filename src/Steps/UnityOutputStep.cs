/*
 * Extends the linker's output step so that assemblies with Windows metadata are written as .winmd
 * files along with a matching .dll. Writing or copying runs the base step first and then copies
 * the input's .dll beside the output. Deleting removes that .dll before the base deletion runs.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using System.IO;

namespace AlreTro.Steps 
{
	public class UnityOutputStep : OutputStep 
	{
		public UnityOutputStep()
		{
		}

		protected override void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
		{
			base.WriteAssembly(assembly, directory, writerParameters);
			CopyDllFileIfNeeded(assembly, directory);
		}

		protected override void CopyAssembly(AssemblyDefinition assembly, string directory)
		{
			base.CopyAssembly(assembly, directory);
			CopyDllFileIfNeeded(assembly, directory);
		}

		protected override void DeleteAssembly(AssemblyDefinition assembly, string directory)
		{
			var fileName = GetAssemblyFileName(assembly, directory);
			if (File.Exists(fileName))
			{
				// Handle the case of a winmd output assembly - the accompanying .dll is deleted too.
				if (assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata)
					File.Delete(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll"));
			}

			base.DeleteAssembly(assembly, directory);
		}

		private void CopyDllFileIfNeeded(AssemblyDefinition assembly, string directory)
		{
			// If we've output a .winmd, but the input was a .dll, we need to copy that .dll back too.
			if (assembly.MainModule.MetadataKind != MetadataKind.WindowsMetadata)
				return;

			// The source .dll path comes from changing the extension of the module's input file
			// name, so Foo.winmd becomes Foo.dll in the input folder.
			var originalFile = Path.ChangeExtension(GetOriginalAssemblyFileInfo(assembly).FullName, ".dll");
			if (!File.Exists(originalFile))
				return;

			var destFile = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");
			// Skipped when both paths resolve to the same file, because File.Copy onto itself
			// throws.
			if (Path.GetFullPath(originalFile) == Path.GetFullPath(destFile))
				return;

			File.Copy(originalFile, destFile, true);
		}

		private static FileInfo GetOriginalAssemblyFileInfo(AssemblyDefinition assembly)
		{
			return new FileInfo(assembly.MainModule.FileName);
		}

		protected override string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
		{
			// A Dll module named Foo maps to Foo.winmd with Windows metadata and to Foo.dll
			// without it; any other module kind maps to Foo.exe.
			var extension = ".exe";
			if (assembly.MainModule.Kind == ModuleKind.Dll)
				extension = assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata ? ".winmd" : ".dll";

			var file = assembly.Name.Name + extension;
			return Path.Combine(directory, file);
		}
	} // end of UnityOutputStep
} // end of AlreTro.Steps
