#!/usr/bin/env bash
# Runs custom actions the way the installer would, on a sample Windows machine laid out in a folder: the files of
# layout/ (Program Files (x86), IIS's inetsrv/config), IIS Express, a Documents folder (home/) and the shared
# application data folders (under Mono these are /usr/share/...), with the Windows programs the actions start replaced
# by the stand-ins in stubs/WindowsPrograms. The installed agent's AldeLix.exe.config is the one 003 builds. The
# folder is laid out on its first use and kept between calls.
# Usage (after dotnet build Maw.sln): bash run.sh MACHINE_FOLDER Action [Action ...] [Key=Value ...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
stubs=$(cd "$here/../../stubs/WindowsPrograms" && pwd)
machine=$1; shift
if [ ! -d "$machine/home" ]; then
  mkdir -p "$machine/home/AppData/Local" "$machine/IIS Express"
  cp -r "$here/layout/." "$machine/"
  mkdir -p "$machine/Program Files (x86)/Monitors AnyWhere/Desktop.Client"
  cp "$here/../../003_AldeLix/bin/Debug/net48/AldeLix.exe.config" "$machine/Program Files (x86)/Monitors AnyWhere/Desktop.Client/"
  cp -r "$stubs/iisexpress.exe" "$stubs/config" "$machine/IIS Express/"
  mkdir -p "/usr/share/Bravavan Technologies/maw-client" /usr/share/MellaRo
fi
machine=$(cd "$machine" && pwd)
# On Mono the Program Files and System folders are "", so the current folder stands for them; Personal is $HOME.
cd "$machine"
exec env "ProgramFiles(x86)=$machine/Program Files (x86)" HOME="$machine/home" XDG_DATA_HOME="$machine/home/AppData/Local" \
  PATH="$stubs:$PATH" mono "$here/bin/Debug/net48/MAWWEBCustomAction.Example.exe" "$@"
