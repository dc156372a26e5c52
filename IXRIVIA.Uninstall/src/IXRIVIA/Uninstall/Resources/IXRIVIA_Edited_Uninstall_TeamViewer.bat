@echo off
rem Removes what a TeamViewer uninstall leaves behind: its service, registry keys and folders.
sc stop TeamViewer >nul 2>&1
sc delete TeamViewer >nul 2>&1
reg delete "HKLM\SOFTWARE\TeamViewer" /f >nul 2>&1
reg delete "HKLM\SOFTWARE\WOW6432Node\TeamViewer" /f >nul 2>&1
if exist "%ProgramFiles%\TeamViewer" rd /s /q "%ProgramFiles%\TeamViewer"
if exist "%ProgramFiles(x86)%\TeamViewer" rd /s /q "%ProgramFiles(x86)%\TeamViewer"
exit /b 0
