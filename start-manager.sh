#!/usr/bin/env bash
# Starts the manager (src/MilaTra) under Xvfb against the portal stand-in (stubs/portal) on this machine.
# - The portal stand-in is started on 127.0.0.1:5080, the manager's websiteRoot setting (src/MilaTra/App.config),
#   unless one already answers there. It keeps running, with its state in memory, until `pkill -f portal.dll`.
# - All else the run writes stays in ./run: a Program Files folder (ProgramFiles) holding a throw-away proxy root
#   certificate that openssl makes here (password "password", the manager's certificatePassword setting), the
#   accounts stand-in's file (WINDOWS_ACCOUNTS_FILE) and the registry (HOME for HKEY_CURRENT_USER,
#   MONO_REGISTRY_PATH for the others).
# - Page messages are typed on standard input, one a line: updateData|demo-parent-token, userCreated|x, closeApp.
# - Where Debian's trayer is installed it runs beside the manager, so the tray icon's menu can be opened.
# Arguments go to the manager: --hidden starts it in the tray.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/run"
root=http://127.0.0.1:5080

for project in src/MilaTra stubs/portal; do dotnet build "$project" -nologo -v quiet; done
mkdir -p "$run/pf/JalviDex/Certificates" "$run/home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings"
cert="$run/pf/JalviDex/Certificates/rootCert.pfx"
if [ ! -f "$cert" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -subj "/CN=JalviDex proxy test root" -days 30 \
        -keyout "$run/key.pem" -out "$run/cert.pem" 2> /dev/null
    openssl pkcs12 -export -legacy -in "$run/cert.pem" -inkey "$run/key.pem" -passout pass:password -out "$cert"
fi

if ! curl -sf "$root/api/Recorded" > /dev/null; then
    nohup dotnet stubs/portal/bin/Debug/net10.0/portal.dll --urls "$root" > "$run/portal.log" 2>&1 &
    until curl -sf "$root/api/Recorded" > /dev/null; do sleep 0.2; done
fi

export HOME="$run/home" ProgramFiles="$run/pf" WINDOWS_ACCOUNTS_FILE="$run/accounts.json" MONO_REGISTRY_PATH="$run/registry"
exec xvfb-run -a -s "-screen 0 1280x800x24" bash -c '
    echo "manager on display $DISPLAY"
    if command -v trayer > /dev/null; then trayer --edge bottom --align right --widthtype pixel --width 64 --height 24 & fi
    exec mono src/MilaTra/bin/Debug/net48/MilaTra.exe "$@"' manager "$@"
