@echo off
rem Replaces the running Raven Update with the RavenUpdate.exe downloaded beside this file,
rem then starts it again.
taskkill /f /im RavenUpdate.exe
timeout /t 2 /nobreak > nul
copy /y "%~dp0RavenUpdate.exe" "%~dp0..\RavenUpdate.exe"
start "" "%~dp0..\RavenUpdate.exe"
