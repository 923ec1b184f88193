#!/usr/bin/env bash
# Builds SetupSupport.exe and runs it under mono as the installer does, checking exit code and message.
set -u
cd "$(dirname "$0")/.."
home=$(mktemp -d); trap 'rm -rf "$home"' EXIT
dotnet build -c Release -nologo -v q SetupSupport.csproj >"$home/build.log" 2>&1 || { cat "$home/build.log"; echo "0 passed, 1 failed"; exit 1; }
exe=bin/Release/net48/SetupSupport.exe
passed=0 failed=0
run=(mono "$exe")
# expect NAME CODE TEXT [ENV...] COMMAND...: runs the command through env with HOME at a temporary folder and UTF-8 output and compares exit code and output.
expect(){ local name=$1 code=$2 text=$3 out rc; shift 3
 out=$(HOME="$home" LC_ALL=C.UTF-8 env -u XDG_DATA_HOME "$@" 2>&1); rc=$?
 if [ "$rc" = "$code" ] && [ "$out" = "$text" ]; then passed=$((passed+1)); echo "ok   $name"; else failed=$((failed+1)); echo "FAIL $name: exit $rc, output: $out"; fi; }
fixed="$home/.local/share/Programs/LSSystem"
expect "unknown operation at the fixed root loads the manifest" 2 "Unknown operation" "${run[@]}" bogus "$fixed" real
expect "test mode refuses a root not named LSSystem" 2 "QA destination rejected" "${run[@]}" bogus "$home/LSS_InstallerTest_0123456789abcdef0123456789abcdef/Other" test
expect "other modes refuse a root other than the fixed folder" 2 "固定のユーザー別保存先を使用してください" "${run[@]}" bogus "$home/elsewhere/LSSystem" real
read -r _ _ _ _ _ session _ < /proc/$$/stat
hash=$(printf %s alice | sha256sum | cut -c1-20)
expect "mutex names LOGNAME's hash and the session" 0 "Local\\SignalDesktopTrial_v1_${hash}_$session" LOGNAME=alice USER=bob "${run[@]}" mutex
expect "installer-mutex names the same hash" 0 "Global\\LSSInstaller_v1_$hash" LOGNAME=alice USER=bob "${run[@]}" installer-mutex
expect "mutex needs a user name" 2 "Windows user unavailable" -u LOGNAME -u USER -u LNAME -u USERNAME "${run[@]}" mutex
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
