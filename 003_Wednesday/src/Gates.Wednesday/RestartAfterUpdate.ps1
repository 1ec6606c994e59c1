# Started by Gates.Wednesday (UpdateCoordinator.ResumeStartInfo) when it hands the desktop over to an update.
param([int]$DesktopProcessId)

# The desktop is being stopped; wait until it is gone.
Wait-Process -Id $DesktopProcessId -ErrorAction SilentlyContinue

# The update stops the Time Gates service; wait until it runs again.
while ((Get-Service -Name 'GatesScreenTime' -ErrorAction SilentlyContinue).Status -ne 'Running') {
    Start-Sleep -Seconds 1
}

# Wednesday starts the desktop again.
Start-Process -FilePath (Join-Path $PSScriptRoot 'Gates.Wednesday.exe')
