# Stand-in for the SolidWorks-side script that has AutoCAD extract every candidate DWG, one after
# the other: runs the AutoCadDwgExtractor stand-in on each candidate of candidate-views.json into
# <OutputRoot>/<candidate id>/.
param(
    [Parameter(Mandatory = $true)][string]$CandidateViewsJson,
    [Parameter(Mandatory = $true)][string]$OutputRoot,
    [switch]$Visible
)
$ErrorActionPreference = 'Stop'
$extractor = Join-Path $PSScriptRoot '..' 'AutoCadDwgExtractor' 'bin' 'Debug' 'net10.0' 'AutoCadDwgExtractor.dll'
$candidates = (Get-Content -Raw -Encoding utf8 $CandidateViewsJson | ConvertFrom-Json).candidates
New-Item -ItemType Directory -Force -Path $OutputRoot | Out-Null
foreach ($candidate in $candidates) {
    $dir = Join-Path $OutputRoot $candidate.id
    & dotnet $extractor --drawing-path $candidate.dwg_path --output-dir $dir --visible $Visible.IsPresent.ToString().ToLowerInvariant() `
        --close-after-extract true --max-entities 100000 --main-view-seed-mode solidworks-multiview-inner-frame
    if ($LASTEXITCODE -ne 0) { throw "extraction of candidate $($candidate.id) failed" }
}
Write-Output "extracted $(@($candidates).Count) candidate DWGs into $OutputRoot"
