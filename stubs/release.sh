#!/usr/bin/env bash
# Stands in for the release pipeline and release host of whoever publishes Cyrerix (the site the updater's
# Updates:ManifestUrl points at): it signs and lays out a channel in a folder that any static HTTP server serves.
#
#   stubs/release.sh key
#       Makes the signing key pair once: the private key outside the repository ($CYRERIX_SIGNING_KEY, default
#       ~/.cyrerix-release/signing.key), the public key into 003_Cyrerix/src/deploy/keys/local.pem, which the
#       next build embeds.
#   stubs/release.sh publish <version> <built folder> <site folder> [channel]
#       Packs the built folder (the one holding the Cyrerix binary) as <site>/releases/cyrerix-<rid>-<version>.tar.gz
#       and writes <site>/channels/cyrerix-<channel>.json (channel default: stable) with its .sig: the ECDSA
#       SHA-256 signature (DER, base64) of the manifest's exact bytes, as ManifestVerifier checks it.
#       The levels come from the binary's --version-json; the version is the one given. The archive's url is absolute,
#       at the address the site is served from: $CYRERIX_RELEASE_URL, default http://127.0.0.1:8000.
set -euo pipefail

key=${CYRERIX_SIGNING_KEY:-$HOME/.cyrerix-release/signing.key}
site_url=${CYRERIX_RELEASE_URL:-http://127.0.0.1:8000}
repo=$(cd "$(dirname "$0")/.." && pwd)
public="$repo/003_Cyrerix/src/deploy/keys/local.pem"

case "${1:-}" in
key)
    if [ -f "$key" ]; then echo "$key exists; keeping it."
    else
        mkdir -p "$(dirname "$key")"
        (umask 077; openssl ecparam -name prime256v1 -genkey -noout -out "$key")
        echo "private key: $key"
    fi
    mkdir -p "$(dirname "$public")"
    openssl ec -in "$key" -pubout -out "$public" 2>/dev/null
    echo "public key:  $public (rebuild to embed it)"
    ;;
publish)
    [ $# -ge 4 ] || { echo "usage: $0 publish <version> <built folder> <site folder> [channel]" >&2; exit 2; }
    version=$2; built=$(cd "$3" && pwd); site=$4; channel=${5:-stable}
    [ -f "$key" ] || { echo "no signing key at $key; run: $0 key" >&2; exit 1; }
    [ -x "$built/Cyrerix" ] || { echo "$built holds no Cyrerix binary" >&2; exit 1; }
    case "$(uname -m)" in x86_64) arch=x64 ;; aarch64) arch=arm64 ;; armv7l) arch=arm ;; *) arch=$(uname -m) ;; esac
    rid=linux-$arch

    levels=$("$built/Cyrerix" --version-json | grep '^{' | tail -n 1)
    level() { sed -n "s/.*\"$1\":\([0-9]*\).*/\1/p" <<<"$levels"; }

    mkdir -p "$site/releases" "$site/channels"
    archive="cyrerix-$rid-$version.tar.gz"
    (cd "$built" && tar -czf - *) > "$site/releases/$archive"
    sha=$(sha256sum "$site/releases/$archive" | cut -d' ' -f1)
    size=$(stat -c %s "$site/releases/$archive")

    manifest="$site/channels/cyrerix-$channel.json"
    cat > "$manifest" <<EOF
{
  "channel": "$channel",
  "version": "$version",
  "published": "$(date -u +%Y-%m-%dT%H:%M:%SZ)",
  "expires": "$(date -u -d '+30 days' +%Y-%m-%dT%H:%M:%SZ)",
  "minUpgradeFrom": "0.0.0",
  "schemaLevel": $(level schemaLevel),
  "minBinaryLevel": $(level minBinaryLevel),
  "edgeProtocol": $(level edgeProtocol),
  "minEdgeProtocol": $(level edgeProtocol),
  "migration": { "long": false, "backupBlobs": false },
  "yanked": false,
  "notes": null,
  "artifacts": {
    "$rid": { "url": "${site_url%/}/releases/$archive", "sha256": "$sha", "size": $size }
  }
}
EOF
    openssl dgst -sha256 -sign "$key" "$manifest" | base64 -w0 > "$manifest.sig"
    echo "$manifest: $version for $rid, signed"
    ;;
*)
    echo "usage: $0 key | publish <version> <built folder> <site folder> [channel]" >&2; exit 2 ;;
esac
