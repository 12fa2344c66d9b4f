#!/usr/bin/env bash
# bash run.sh test   builds everything and runs all the tests (mono inside xvfb-run)
# bash run.sh start  builds, starts the stand-in update server and the launcher in client/
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GameLauncher.slnx -nologo -v q
mkdir -p build/native
gcc -shared -fPIC -O2 -o build/native/libuser32.so stubs/user32/user32.c
gcc -shared -fPIC -O2 -o build/native/libkernel32.so stubs/user32/kernel32.c
export LD_LIBRARY_PATH="$PWD/build/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all

case "${1:-test}" in
test)
  out=tests/GameLauncher.Tests/bin/Debug/net48
  timeout 1200 xvfb-run -a mono "$out/xunit.console.exe" "$out/GameLauncher.Tests.dll" -parallel none -noshadow
  ;;
start)
  port=${PORT:-8765}
  mkdir -p client
  cp src/GameLauncher/bin/Debug/net48/*.exe src/GameLauncher/bin/Debug/net48/*.dll src/GameLauncher/bin/Debug/net48/*.config client/
  printf '[Launcher]\nUpdateUrl=http://127.0.0.1:%s/\n' "$port" > client/GameLauncher.ini
  rm -rf build/site
  mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe stubs/game build/site "$port" &
  server=$!
  trap 'kill $server' EXIT
  for i in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
  export USER32_LOG="$PWD/client/user32.log"
  cd client
  if [ -n "${DISPLAY:-}" ]; then mono GameLauncher.exe; else xvfb-run -a mono GameLauncher.exe; fi
  ;;
esac
