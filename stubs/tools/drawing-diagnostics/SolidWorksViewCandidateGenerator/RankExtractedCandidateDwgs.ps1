# Stand-in for the SolidWorks-side script that ranks the extracted candidate views against the
# student's main view: the score adds the log of the aspect-ratio quotient, the relative
# differences of line, circle and arc counts and the distance between the line centroids of the
# main-view signatures (lower is better), and
# the ranking is written to <CandidateExtractionRoot>/candidate-ranking-relative.json.
param(
    [Parameter(Mandatory = $true)][string]$TargetSignaturePath,
    [Parameter(Mandatory = $true)][string]$CandidateExtractionRoot,
    [Parameter(Mandatory = $true)][string]$CandidateViewsJson
)
$ErrorActionPreference = 'Stop'
function Read-Json([string]$path) { Get-Content -Raw -Encoding utf8 $path | ConvertFrom-Json }
function Get-KindCount($signature, [string]$kind) {
    $value = $signature.kind_counts.$kind
    if ($null -eq $value) { 0.0 } else { [double]$value }
}
$target = Read-Json $TargetSignaturePath
$ranking = foreach ($candidate in (Read-Json $CandidateViewsJson).candidates) {
    $signaturePath = Join-Path $CandidateExtractionRoot $candidate.id 'main-view-signature.json'
    $signature = Read-Json $signaturePath
    $aspect = [Math]::Abs([Math]::Log([Math]::Max([double]$signature.aspect_ratio, 1e-6) / [Math]::Max([double]$target.aspect_ratio, 1e-6)))
    $content = 0.0
    foreach ($kind in 'line', 'circle', 'arc') {
        $a = Get-KindCount $target $kind
        $b = Get-KindCount $signature $kind
        $content += [Math]::Abs($a - $b) / [Math]::Max(1.0, [Math]::Max($a, $b))
    }
    $content += [Math]::Abs([double]$target.centroid_offset_x - [double]$signature.centroid_offset_x) + [Math]::Abs([double]$target.centroid_offset_y - [double]$signature.centroid_offset_y)
    [pscustomobject][ordered]@{
        candidate_id   = $candidate.id
        orientation    = $candidate.orientation
        dwg_path       = $candidate.dwg_path
        signature_path = $signaturePath
        score          = [Math]::Round($aspect + $content, 4)
    }
}
$result = [ordered]@{ target_signature = $TargetSignaturePath; ranking = @($ranking | Sort-Object score, candidate_id) }
$result | ConvertTo-Json -Depth 5 | Set-Content -Encoding utf8 (Join-Path $CandidateExtractionRoot 'candidate-ranking-relative.json')
Write-Output "ranked $(@($ranking).Count) candidates; best: $($result.ranking[0].candidate_id)"
