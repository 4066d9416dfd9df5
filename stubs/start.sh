#!/bin/sh
# Stand-in for the kiosk application's start script: starts the Galdelin.Kiosk.App.dll in this
# script's own folder with dotnet, passing on any arguments.
exec dotnet "$(dirname "$0")/Galdelin.Kiosk.App.dll" "$@"
