/*
 * When reporting is enabled, produces the end-of-run diagnostics in the diagnostics output
 * directory. Process first builds an HTML dependency viewer from the tracer's dependency file,
 * decompressing or copying that file next to the page. It then writes a log of attribute types
 * left in linked assemblies. Finally, if any feature is enabled, it writes a log of tracked
 * instruction edits per assembly and pass results per processed method. Because the HTML step runs
 * first, a missing compressed dependency file throws there and prevents both logs from being
 * written.
 */
using System.Linq;
using System.IO;
using System.IO.Compression;
using Unity.IL2CPP.Common;
using SR = System.Reflection;
using System.Diagnostics;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP;
using AlreTro.Modification;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class ReportGenerationStep : BaseUnityStep
    {
        public const string ReportFileNameNoExtension = "linkreport";
        /// <summary>
        /// With the base name above, these are "linkreport.xml.gz" and "linkreport.xml".
        /// </summary>
        public const string CompressedReportFileName = ReportFileNameNoExtension + ".xml.gz";
        public const string DecompressedReportFileName = ReportFileNameNoExtension + ".xml";
        public const string HtmlReportFileName = "linkreport.html";

        protected override void Process()
        {
            if (!LinkerOptions.EnableReport)
                return;
            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            WriteHtmlReport();

            WriteAttributeLog();
            WriteModificationReport();
        }

        private void WriteModificationReport()
        {
            // With no enabled feature the method returns before Modifications.log is created.
            if (!Context.Features.AnyEnabled)
                return;

            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("Modifications.log")))
            {
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("All Assemblies");
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine($"Summary:");
                writer.WriteLine($"  Net Instructions Removed = {Context.ModificationTracker.CalculateNetInstructionsRemoved(true)}");
                writer.WriteLine("---------------------------------------------------");

                foreach (var assembly in Context.GetAssemblies().ToSortedCollection())
                {
                    // No section is written for an assembly whose action does not allow body
                    // modification, nor for one where EditsInAssembly returns null.
                    if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
                    {
                        continue;
                    }

                    var assemblyModificationResults = Context.ModificationTracker.EditsInAssembly(assembly);
                    if (assemblyModificationResults == null)
                        continue;

                    writer.WriteLine("----------------------------");
                    writer.WriteLine(assembly.Name.Name);
                    writer.WriteLine("----------------------------");

                    // Each edited item's full name is followed by one line per edit. In
                    // NoSweepMode the marked filter below is bypassed, so unmarked items are
                    // listed as well.
                    foreach (var kvp in assemblyModificationResults.ItemsSortedByKey())
                    {
                        // we only care about items which are actually marked.
                        if (!Context.Annotations.IsMarked(kvp.Key) && !Context.NoSweepMode)
                            continue;
                        writer.WriteLine(kvp.Key.FullName);
                        foreach (var edit in kvp.Value)
                        {
                            writer.WriteLine(edit.FormatForLogging(false));
                        }
                    }
                }

                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("Processed Methods");
                writer.WriteLine("---------------------------------------------------");

                // Methods are ordered by how many pass results they collected, highest first.
                // Calling Reverse after OrderBy also reverses the order among methods with equal
                // counts.
                foreach (var p in Context.ModificationTracker.GetProcessingResults().OrderBy(p => p.Value.Count).Reverse())
                {
                    int waitingCount = p.Value.Count(item => item == PassResult.WaitingOnDependencies);
                    int modifiedCount = p.Value.Count(item => item == PassResult.Modified);
                    int noneCount = p.Value.Count(item => item == PassResult.NoneAvailable);
                    // A method with results Waiting, Modified, Modified, NoneAvailable is printed
                    // as "4 (W:1 M:2 N:1)" followed by its full name.
                    writer.WriteLine($"{p.Value.Count} (W:{waitingCount} M:{modifiedCount} N:{noneCount}) {p.Key.FullName}");
                }
            }
        }

        /// <summary>
        /// For each assembly whose action is Link, lists the attribute types still defined in it in
        /// sorted order, or "No attributes remaining" when there are none. Assemblies with any
        /// other action are skipped.
        /// </summary>
        private void WriteAttributeLog()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("KeptAttributes.log")))
            {
                foreach (var assembly in Context.GetAssemblies().ToSortedCollection())
                {
                    if (Context.Annotations.GetAction(assembly) != AssemblyAction.Link)
                        continue;

                    writer.WriteLine("----------------------------");
                    writer.WriteLine(assembly.Name.Name);
                    writer.WriteLine("----------------------------");

                    var allAttributes = assembly.AllDefinedTypes().Where(t => t.IsAttribute()).ToSortedCollection();
                    if (allAttributes.Count == 0)
                        writer.WriteLine("No attributes remaining");
                    else
                    {
                        foreach (var attributeType in allAttributes)
                            writer.WriteLine(attributeType.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Places an uncompressed copy of the tracer's dependency file in the diagnostics directory
        /// and writes the HTML page that loads it.
        /// </summary>
        private void WriteHtmlReport()
        {
            NPath linkReportPath = Tracer.DependenciesFileName.ToNPath();
            NPath linkReportDecompressedPath = linkReportPath;
            // A gzip file is expanded into the diagnostics directory under its name without the
            // .gz extension, so linkreport.xml.gz becomes linkreport.xml. Any other file is copied
            // there unless it is already in that directory. Full paths are compared so that
            // relative and absolute spellings of the same directory count as equal and the file is
            // not copied onto itself.
            if (Path.GetExtension(linkReportPath) == ".gz")
            {
                linkReportDecompressedPath = Context.DiagnosticsOutputDirectory.Combine(linkReportPath.FileNameWithoutExtension);

                // A compressed path that does not exist is reported as an error before any output
                // file is opened.
                if (!File.Exists(linkReportPath))
                    throw new FileNotFoundException($"Expected the compressed report file to exist at {linkReportPath}");

                // The whole decompressed text is read into memory with ReadToEnd and written in
                // one call.
                using (FileStream fs = File.OpenRead(linkReportPath.ToString()))
                using (GZipStream comprStream = new GZipStream(fs, CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(comprStream))
                using (StreamWriter writer = new StreamWriter(linkReportDecompressedPath.ToString()))
                    writer.Write(reader.ReadToEnd());
            }
            else if (Path.GetFullPath(linkReportPath.Parent) != Path.GetFullPath(Context.DiagnosticsOutputDirectory))
                linkReportPath.Copy(Context.DiagnosticsOutputDirectory.Combine(linkReportPath.FileName));

            // The page refers to the report by file name only, so the report has to sit beside the
            // page. In the uncompressed case linkReportDecompressedPath still points at the
            // source, but its file name matches the copy.
            string htmlReportPath = Context.DiagnosticsOutputDirectory.Combine(HtmlReportFileName);
            WriteHtmlTo(htmlReportPath, linkReportDecompressedPath.FileName);
        }

        /// <summary>
        /// Writes a self-contained page whose script fetches the dependency XML by the relative
        /// name reportFileName and draws it with libraries loaded by script tags. ShowDeps puts the
        /// chosen node at y 0, its usedBy entries above at y -200 (darker red when they have no
        /// users of their own) and its requires entries below at y 200. These are tied to two
        /// hidden anchor nodes, and only the first 40 nodes are passed to the graph.
        /// </summary>
        private static void WriteHtmlTo(string outputPath, string reportFileName)
        {
            // The page is an interpolated verbatim string, so doubled braces come out as single
            // braces and only {reportFileName} is substituted. The script reads every edge,
            // recording for attribute e the set of b values (usedBy) and for b the set of e values
            // (requires). It maps each size element's node to its code value, shown in parentheses
            // after the label. Autocomplete offers at most 20 matches. A double-click recenters
            // the graph on the clicked node, and the URL hash is polled every 100 milliseconds so
            // that navigating to #name shows that node.
            using (StreamWriter writer = new StreamWriter(outputPath))
                writer.Write($@"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {{
        width: 100%;
        height: calc(100% - 20px);
      }}
      #searchNode {{
        width: 400px;
      }}
      html, body{{
        height:100%;
        overflow:hidden;
      }}
    </style>
    <script>
      usedBy = {{}};
      requires = {{}};
      allNodes = new Set();
      sizes = {{}};
      $.get(""{reportFileName}"",function(data){{
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {{
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }}
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({{
          source: function(request, response) {{
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          }},
          select: function(e, ui) {{
            ShowDeps(ui.item.value);
          }}
        }});
      }});
      function labelFor(label)
      {{
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }}
      function ShowDeps(nodeName)
      {{
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({{id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {{background:'#9090ff', border:'#000000'}}}});
        nodes.push({{id: index++, y: -200, hidden: true}});
        nodes.push({{id: index++, y: 200, hidden: true}});
        if (typeof usedBy[nodeName] !== 'undefined')
        {{
          for(let u of usedBy[nodeName])
          {{
            edges.push({{from: 0, to: index, arrows:'from'}});
            edges.push({{from: 1, to: index, hidden: true}});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({{id: index++, label: labelFor(u), nodeName: u, y: -200, color: {{background:'#ff9090', border:'#000000'}}}});
            else
              nodes.push({{id: index++, label: labelFor(u), nodeName: u, y: -200, color: {{background:'#c05050', border:'#000000'}}}});
          }}
        }}
        if (typeof requires[nodeName] !== 'undefined')
        {{
          for(let u of requires[nodeName])
          {{
            edges.push({{from: 0, to: index, arrows:'to'}});
            edges.push({{from: 2, to: index, hidden: true}});
            nodes.push({{id: index++, label: labelFor(u), nodeName: u, y: 200, color: {{background:'#90ff90', border:'#000000'}}}});
          }}
        }}
        var container = document.getElementById('mygraph');
        var data = {{
          nodes: nodes.slice(0, 40),
          edges: edges
        }};
        var options = {{
          nodes: {{
              shape: 'box',
              shadow:true
          }},
          edges: {{
            shadow:true
          }}
        }};
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {{
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        }});
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }}
      var hash = window.location.hash;
      setInterval(function(){{
          if (window.location.hash != hash) {{
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }}
      }}, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>");
        }
    }
}
