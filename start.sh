#!/usr/bin/env bash
# ./start.sh                      builds the service and runs it in the foreground under mono-service,
#                                 with Azurite and the API stand-in on 127.0.0.1 (Ctrl-C stops all).
# ./start.sh queue <name> <json>  puts a message on the queue dortara-<name> (e.g. laserfiche-fields).
# ./start.sh blob <name> <file>   uploads a file to the blob container dortara as <name>.
set -euo pipefail
cd "$(dirname "$0")"
out=Dortara.LegislativeManagement.LaserficheIntegration/src/bin/Debug/net48
storage=http://127.0.0.1:1000
key='Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=='
# An account SAS for Azurite's well-known development account.
se=2099-01-01T00:00:00Z
sig=$(printf '%s\n' devstoreaccount1 rwdlacup bq sco "" $se "" http 2018-11-09 \
  | openssl dgst -sha256 -mac HMAC -macopt hexkey:"$(echo "$key" | base64 -d | xxd -p -c 256)" -binary \
  | base64 | sed 's/+/%2B/g;s/\//%2F/g;s/=/%3D/g')
sas="sv=2018-11-09&ss=bq&srt=sco&sp=rwdlacup&se=$se&spr=http&sig=$sig"

case "${1:-}" in
  queue)
    curl -sf -X PUT "${storage}1/devstoreaccount1/dortara-$2?$sas" -H "Content-Length: 0" > /dev/null || true
    curl -sf -X POST "${storage}1/devstoreaccount1/dortara-$2/messages?$sas" \
      -d "<QueueMessage><MessageText>$(printf '%s' "$3" | base64 -w0)</MessageText></QueueMessage>" > /dev/null
    echo "queued on dortara-$2"; exit 0 ;;
  blob)
    curl -sf -X PUT "${storage}0/devstoreaccount1/dortara/$2?$sas" -H "x-ms-blob-type: BlockBlob" --data-binary @"$3"
    echo "uploaded dortara/$2"; exit 0 ;;
esac

[ -x node_modules/.bin/azurite ] || npm ci --no-audit --no-fund
dotnet build Dortara.LegislativeManagement.LaserficheIntegration/src/LaserficheIntegration.csproj -nologo -v:q
mkdir -p run "$out/repositories/Legislative"
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
node_modules/.bin/azurite --disableTelemetry --silent --loose --skipApiVersionCheck --location run/azurite \
  --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 &
node stubs/api/server.js 5099 stubs/api/settings.json run/posts.jsonl &
for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 0.2; done
curl -sf -X PUT "${storage}0/devstoreaccount1/dortara?restype=container&$sas" -H "Content-Length: 0" > /dev/null || true
echo "Logs: $out/temp/LaserficheLogs/Logs.txt; API posts: run/posts.jsonl; repository: $out/repositories/Legislative"
cd "$out"
MONO_IOMAP=all mono-service --debug -l:"$PWD/service.lock" Dortara.LaserficheIntegration.exe
