#!/usr/bin/env bash
# Installs the three real coding CLIs the agent runs (claude, codex, copilot) from npm at pinned
# versions into stubs/.cli (git-ignored), and prints where their binaries are.
# Usage: bash stubs/install-clis.sh   then   export PATH="$PWD/stubs/.cli/bin:$PATH"
set -euo pipefail
prefix="$(cd "$(dirname "$0")" && pwd)/.cli"
mkdir -p "$prefix"
npm install --global --prefix "$prefix" --no-fund --no-audit --loglevel=error \
  @anthropic-ai/claude-code@2.1.328 @openai/codex@0.169.0 @github/copilot@1.0.102
for b in claude codex copilot; do
  echo "$b: $prefix/bin/$b ($("$prefix/bin/$b" --version 2>/dev/null | head -1))"
done
