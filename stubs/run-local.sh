#!/usr/bin/env bash
# Runs ao-local-agent end to end against the stand-ins, from the repository root: builds, installs the real
# claude/codex/copilot CLIs (install-clis.sh), makes a local git repository, starts the stand-in model server
# (:5200) and Control Plane (:5100) with one execution per agent plus one with a clone URL that does not exist,
# runs `setup` and `configure` into a temp folder, runs the agent until every execution has ended, prints what
# the Control Plane received, and stops everything. Usage: bash stubs/run-local.sh   (needs the .NET 10 SDK, node, git, curl)
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD tmp=$(mktemp -d) cp=http://127.0.0.1:5100 ms=http://127.0.0.1:5200 pids=()
trap 'for p in ${pids[@]+"${pids[@]}"}; do kill "$p" 2>/dev/null || true; done; wait; echo "(files of this run: $tmp)"' EXIT

if curl -s $cp >/dev/null || curl -s $ms >/dev/null; then echo "127.0.0.1:5100 or :5200 is already in use" >&2; exit 1; fi
dotnet build AgentOrchestrator.slnx -nologo -v q -clp:ErrorsOnly
bash stubs/install-clis.sh
export PATH="$root/stubs/.cli/bin:$root/stubs:$PATH"
agent="$root/src/AgentOrchestrator.LocalAgent/bin/Debug/net10.0/ao-local-agent"

# A local repository to clone, and the executions the stand-in Control Plane hands out.
git init -q -b main "$tmp/repo" && echo "# demo" >"$tmp/repo/README.md"
git -C "$tmp/repo" add . && git -C "$tmp/repo" -c user.name=run -c user.email=run@localhost commit -qm init
ask() { printf '{"title":"%s writes a file","description":"Write a file named %s.txt containing \\"Hello from %s\\".","agentKey":"%s","cloneUrl":"%s"%s}' "$1" "$1" "$1" "$1" "${3:-$tmp/repo}" "${2:-}"; }
cat >"$tmp/executions.json" <<EOF
{"executions": [
  $(ask claude-code), $(ask codex), $(ask copilot-cli), $(ask cursor-cli),
  $(ask claude-api ',"accessMode":"Api","apiKey":"sk-ant-central"'),
  $(ask claude-api ',"accessMode":"Api","credentialReference":"local-claude"'),
  $(ask openai-api ',"accessMode":"Api","apiKey":"sk-openai-central"'),
  $(ask codex '' "$tmp/no-such-repo")]}
EOF

key="ao_$(head -c16 /dev/urandom | od -An -tx1 | tr -d ' \n')_$(head -c32 /dev/urandom | base64 | tr '+/' '-_' | tr -d '=\n')"
stubs/ModelServer/bin/Debug/net10.0/ModelServer --urls $ms --dumpDir "$tmp/model-requests" >"$tmp/model-server.log" 2>&1 & pids+=($!)
stubs/ControlPlane/bin/Debug/net10.0/ControlPlane --urls $cp --apiKey "$key" --executions "$tmp/executions.json" >"$tmp/control-plane.log" 2>&1 & pids+=($!)
until curl -sf $ms/stub/state >/dev/null && curl -sf $cp/stub/state >/dev/null; do kill -0 "${pids[@]}" || exit 1; sleep 0.5; done

# setup and configure write only into the temp folder.
export AO_LOCAL_AGENT_CONFIG="$tmp/config.json" AO_LOCAL_AGENT_SECRETS="$tmp/secrets.json"
echo "$key" | "$agent" setup --control-plane $cp --name run-local
# configure serves a page with a token; open it and submit the form as a browser would.
"$agent" configure >"$tmp/configure.log" 2>&1 & configure=$!
until page=$(grep -o 'http://127.0.0.1:[0-9]*/?token=[^ ]*' "$tmp/configure.log"); do kill -0 $configure || exit 1; sleep 0.2; done
curl -sf "$page" | grep -q 'name="key"'
curl -sf "$page" --data-urlencode agent=claude-api --data-urlencode name=local-claude --data-urlencode key=sk-ant-local | grep -q 'API key configured'
wait $configure && echo "configure saved claude-api's key under 'local-claude'"

# The real CLIs and the API agents point at the model server; their settings live in the temp folder.
mkdir -p "$tmp/codex" && cat >"$tmp/codex/config.toml" <<EOF
model = "gpt-5.5"
model_provider = "stub"
[model_providers.stub]
name = "stub"
base_url = "$ms/v1"
wire_api = "responses"
env_key = "OPENAI_API_KEY"
EOF
export ANTHROPIC_BASE_URL=$ms ANTHROPIC_API_KEY=sk-ant-host CLAUDE_CONFIG_DIR="$tmp/claude" \
  CODEX_HOME="$tmp/codex" OPENAI_API_KEY=sk-openai-host \
  COPILOT_OFFLINE=true COPILOT_PROVIDER_BASE_URL=$ms/v1 COPILOT_HOME="$tmp/copilot" Agents__CopilotCli__Model=gpt-5.5 \
  Agents__ClaudeApi__Endpoint=$ms/v1/messages Agents__OpenAiApi__Endpoint=$ms/v1/chat/completions \
  ExecutionScheduler__Interval=00:00:01
"$agent" >"$tmp/agent.log" 2>&1 & pids+=($!) run=$!

echo "Waiting for every execution to end (agent log: $tmp/agent.log)"
for _ in $(seq 600); do
  kill -0 $run || { echo "ao-local-agent stopped:"; tail -20 "$tmp/agent.log"; exit 1; }
  curl -s $cp/stub/state | node -e 'process.exit(JSON.parse(require("fs").readFileSync(0)).executions.every(e => /Succeeded|Failed|TimedOut|Cancelled/.test(e.status)) ? 0 : 1)' && break
  sleep 2
done
kill $run && wait $run || true # stopping flushes the agent's last log entries to the Control Plane
curl -s $cp/stub/state >"$tmp/control-plane-state.json" && curl -s $ms/stub/state >"$tmp/model-server-state.json"
node -e '
const s = JSON.parse(require("fs").readFileSync(process.argv[1]));
for (const e of s.executions) {
  console.log(`${e.plan.agentKey.padEnd(12)} ${e.status.padEnd(10)} clone ${e.plan.cloneUrl.split("/").pop()}, credential calls ${e.credentialCalls.length}`);
  console.log(`  events: ${e.events.map(v => v.type).join(", ")}`);
  console.log(`  agent: ${e.events.filter(v => /^Agent(Message|Progress)/.test(v.type)).map(v => v.message.slice(0, 60)).join(" | ")}`);
  const last = e.reports.at(-1)?.body ?? {};
  console.log(`  reports: ${e.reports.map(r => r.transition).join(" > ")}: ${String(last.summary ?? last.reason).slice(0, 160)}`);
}
for (const [id, n] of Object.entries(s.nodes)) console.log(`capabilities of node ${id}: ${JSON.stringify(n.capabilities)}`);
const relayed = s.logs.filter(l => l.level !== "Stub");
console.log(`relayed log entries: ${relayed.length} in ${s.logs.length - relayed.length} batches; refused calls: ${s.refused.length}`);' "$tmp/control-plane-state.json"
echo "model server: which key each API call carried"
node -e 'for (const r of JSON.parse(require("fs").readFileSync(process.argv[1])).requests) console.log(`  ${r.path} ${r.model} key=${r.apiKey} -> ${String(r.reply).replace(/\n/g, " ").slice(0, 100)}`)' "$tmp/model-server-state.json"
