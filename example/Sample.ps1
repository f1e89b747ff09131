"Hello from the sample"
Write-Warning "a warning"
Write-Verbose "some detail"
foreach ($i in 1..3) {
    Write-Progress -Id 1 -Activity "Counting" -Status "$i of 3"
    "step $i"
}
