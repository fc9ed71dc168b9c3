/*
 * Copies everything the link step reads into an "input" folder under the snapshot directory. That
 * covers each assembly file, the XML embedded resources that are marked for removal, any extra
 * link XML files passed in the options, and the link XML files found in the descriptor
 * directories. The folder is emptied first, so each run leaves only its own inputs.
 */
using Mono.Cecil;
using NiceIO;
using System.IO;
using System.Linq;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureInputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "input";

        protected override void Process()
        {
            // The folder is emptied first so files from an earlier run never mix with this one.
            var inputSnapshotRoot = Context.SnapshotOutputDirectory.Combine(DirectoryName).DeleteContents();

            foreach (var assembly in Context.GetAssemblies())
            {
                var filename = assembly.MainModule.FileName.ToNPath();

                // Absolute paths, and relative paths that resolve from the working directory, are
                // copied directly. Other relative names are looked up in each search directory,
                // and the first match wins.
                if (!filename.IsRelative || filename.FileExists())
                {
                    filename.Copy(inputSnapshotRoot.Combine(filename.FileName));
                }
                else if (LinkerOptions.SearchDirectory != null)
                {
                    var foundFile = false;
                    foreach (var path in LinkerOptions.SearchDirectory)
                    {
                        var searchFile = path.Combine(filename);

                        if (searchFile.Exists())
                        {
                            searchFile.Copy(inputSnapshotRoot.Combine(filename.FileName));
                            foundFile = true;
                            break;
                        }
                    }

                    if (!foundFile)
                    {
                        // This throws only when search directories were given and none of them
                        // holds the file.
                        throw new FileNotFoundException($"Unable to locate assembly : {assembly.MainModule.FileName}");
                    }
                }

                var resourcesToRemove = Annotations.GetResourcesToRemove(assembly);
                if (resourcesToRemove != null)
                {
                    foreach (var embeddedXmlFile in resourcesToRemove)
                    {
                        // Only resources whose names end in ".xml" are dumped, and other names are
                        // skipped. First throws if the module has no resource with that exact
                        // name.
                        if (embeddedXmlFile.ToNPath().ExtensionWithDot != ".xml")
                            continue;

                        var resource = assembly.MainModule.Resources.First(r => r.Name == embeddedXmlFile);
                        // For example, assembly "Foo" with resource "Foo.xml" is written as
                        // "Foo-EmbeddedResource-Foo.xml".
                        var outputPath = inputSnapshotRoot.Combine($"{assembly.Name.Name}-EmbeddedResource-{embeddedXmlFile}");

                        DumpResource((EmbeddedResource)resource, outputPath);
                    }
                }
            }

            if (LinkerOptions.IncludeLinkXml != null)
            {
                foreach (var xml in LinkerOptions.IncludeLinkXml)
                {
                    xml.Copy(inputSnapshotRoot.Combine(xml.FileName));
                }
            }

            foreach (var file in Context.GetLinkXmlFilesFromDescriptorDirectory())
            {
                // a descriptor directory outside the shipped ones (-f): keep its folder name, not a path that leads back to the file
                var relative = file.RelativeTo(DescriptorDirectoryUtils.RootDirectory);
                if (relative.ToString().StartsWith(".."))
                    relative = file.RelativeTo(file.Parent.Parent);
                // For example, a file at root/custom/link.xml that lies outside the root is copied
                // as custom/link.xml.
                file.Copy(inputSnapshotRoot.Combine(relative));
            }
        }

        private static void DumpResource(EmbeddedResource resource, NPath outputPath)
        {
            // The resource stream is read to the end as text and written out in full.
            using (var reader = new StreamReader(resource.GetResourceStream()))
            {
                outputPath.WriteAllText(reader.ReadToEnd());
            }
        }
    }
}
