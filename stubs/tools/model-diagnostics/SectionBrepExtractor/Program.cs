// Stand-in for the SolidWorks-side SectionBrepExtractor: reads a stand-in model (see
// stubs/README.md) and writes its B-rep evidence — section_brep_report.json, the run status,
// blank evidence images and evidence_image_manifest.json — into the output folder.
var options = ToolArgs.Parse(args);
if (options.Positional.Count == 0)
{
    Console.Error.WriteLine("usage: SectionBrepExtractor <model.SLDASM> --output <dir>");
    return 2;
}

var outputDir = options.Require("output");
Directory.CreateDirectory(outputDir);
var status = new RunStatus(Path.Combine(outputDir, "extractions", "primary_y", "run_status.json"));
try
{
    var model = StandInAssembly.Load(options.Positional[0]);
    ModelEvidence.Extract(model, outputDir, status);
    Console.WriteLine($"extracted {model.Components.Count} components and {model.Contacts.Count} contacts of {model.Path}");
    return 0;
}
catch (Exception ex)
{
    status.Fail(ex.Message);
    Console.Error.WriteLine(ex.Message);
    return 1;
}
