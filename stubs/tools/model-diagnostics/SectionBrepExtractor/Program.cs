// Stand-in for the SolidWorks-side SectionBrepExtractor: reads a stand-in model (see
// stubs/README.md) and writes its B-rep evidence — section_brep_report.json, the run status,
// blank evidence images and evidence_image_manifest.json — into the output folder.
if (ModelEvidence.ExtractFromCommandLine(args, "SectionBrepExtractor <model.SLDASM> --output <dir>") is not var (model, _, _))
{
    return 1;
}
Console.WriteLine($"extracted {model.Components.Count} components and {model.Contacts.Count} contacts of {model.Path}");
return 0;
