#!/usr/bin/env bash
# The launcher's start command with the stand-ins: builds the launcher and the
# game-client stand-in, publishes the patch host's files and writes and signs
# their manifest, starts the patch host (127.0.0.2:80) and the game server
# (127.0.0.2:49119), runs the launcher with mono on $DISPLAY and stops both
# servers when it exits. Logs go to $IXLAVAN_RUN/logs (default /tmp/ixlavan).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${IXLAVAN_RUN:-/tmp/ixlavan}
export IXLAVAN_LOGS=$run/logs
mkdir -p "$IXLAVAN_LOGS"

dotnet build "$here/../src" -nologo -v q >"$IXLAVAN_LOGS/build.log" || { cat "$IXLAVAN_LOGS/build.log"; exit 1; }
exe=$here/../src/bin/Debug/net48/IxlaVan.exe

# The patch host's folder: the site files, the client stand-in and its data, the manifest.
www=$run/www
rm -rf "$www"
cp -r "$here/site" "$www"
files=$www/launcher/files
# Built once, so the published client stays the same from one start to the next.
[ "$run/ZuOnline.exe" -nt "$here/ZuOnline.cs" ] || mcs -nologo -out:"$run/ZuOnline.exe" "$here/ZuOnline.cs"
cp "$run/ZuOnline.exe" "$files/"
for r in data ltb dtx lto pk_ltb pk_dtx; do echo "stand-in game data $r" > "$files/$r.rez"; done
{
  echo "#version ${IXLAVAN_VERSION:-1.0.9}"
  cd "$files"
  find . -type f | sed 's|^\./||' | sort | while read -r f; do
    printf '%s\t%s\t%s\n' "$(sha1sum "$f" | cut -d' ' -f1)" "$(stat -c %s "$f")" "$f"
  done
} > "$www/launcher/manifest.txt"
# The publisher's signature of the manifest, with a key made once; the launcher checks it
# against the public key beside it, written in .NET's XML form.
key=$run/publisher.pem
[ -f "$key" ] || openssl genrsa -out "$key" 2048 2>/dev/null
openssl dgst -sha256 -sign "$key" -out "$www/launcher/manifest.sig" "$www/launcher/manifest.txt"
modulus=$(openssl rsa -in "$key" -noout -modulus | cut -d= -f2 | xxd -r -p | base64 -w0)
printf '<RSAKeyValue><Modulus>%s</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>' "$modulus" > "$(dirname "$exe")/launcher_key.xml"

# The distributor's setting, as LauncherConfig.Load reads it.
ini=$(dirname "$exe")/launcher.ini
[ -f "$ini" ] || printf '[launcher]\r\nServerHost=127.0.0.2\r\n' > "$ini"

python3 -m http.server 80 --bind 127.0.0.2 --directory "$www" >>"$IXLAVAN_LOGS/patchhost.log" 2>&1 &
web=$!
python3 "$here/gameserver.py" 127.0.0.2 49119 >>"$IXLAVAN_LOGS/gameserver.log" 2>&1 &
game=$!
trap 'kill $web $game 2>/dev/null' EXIT

export MONO_IOMAP=all PATH=$here/bin:$PATH
mono "$exe"
