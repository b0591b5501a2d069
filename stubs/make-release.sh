#!/usr/bin/env bash
# Not a stand-in: makes a release of ao-local-agent for the stand-in Control Plane's release channel. Publishes it as one
# file at the given version for this machine's runtime identifier, packs it into <dir>/ao-local-agent-<version>-<rid>.tar.gz
# and writes <dir>/release.json, a plan file with that "release" block (and no executions) to start the Control Plane with.
# Usage: bash stubs/make-release.sh <version> <dir>   (from any folder; needs the .NET 10 SDK)
set -euo pipefail
version=${1:?usage: make-release.sh <version> <dir>} dir=${2:?usage: make-release.sh <version> <dir>}
mkdir -p "$dir" && dir=$(cd "$dir" && pwd)
rid=$(dotnet --info | awk '$1 == "RID:" { print $2; exit }')
dotnet publish "$(dirname "$0")/../src/AgentOrchestrator.LocalAgent" -c Release -r "$rid" -p:PublishSingleFile=true \
  --self-contained false -p:Version="$version" -o "$dir/publish-$version" -nologo -v q -clp:ErrorsOnly
archive="$dir/ao-local-agent-$version-$rid.tar.gz"
tar -czf "$archive" -C "$dir/publish-$version" ao-local-agent
printf '{"executions": [], "release": {"version": "%s", "artifacts": {"%s": "%s"}}}\n' "$version" "$rid" "$archive" >"$dir/release.json"
echo "$archive ($rid, sha256 $(sha256sum "$archive" | cut -d' ' -f1)); plan file: $dir/release.json"
