"use strict";
// The setup page's side of ManagerForm.HandleAction: {id, action} out, {id, payload} or {id, message} back,
// and {type: "state", payload} whenever the player's state changes.
const content = document.getElementById("content"), answer = document.getElementById("answer"), origin = document.getElementById("origin");
const waiting = new Map();
let next = 1, originTouched = false;

function send(action, data) {
  const id = next++;
  window.chrome.webview.postMessage(Object.assign({ id, action }, data));
  return new Promise((resolve, reject) => waiting.set(id, { resolve, reject }));
}
function run(action, data) {
  answer.textContent = "";
  send(action, data).then(show, e => { answer.textContent = e.message; });
}

const text = v => v === null || v === undefined || v === "" ? "—" : typeof v === "object" ? JSON.stringify(v) : String(v);
function check(list, label, value, ok) {
  const li = document.createElement("li");
  li.className = ok ? "ok" : "warn";
  const b = document.createElement("b"); b.textContent = label;
  li.append(b, text(value));
  list.append(li);
}

function show(s) {
  if (!s) return;
  if (!originTouched && s.origin) origin.value = s.origin;
  const list = document.createElement("ul");
  check(list, "Player", "ZalvaLix " + (s.build || ""), true);
  check(list, "Display engine", s.ready ? "Ready" : "Starting", s.ready);
  check(list, "Pairing", s.paired ? "Paired with " + s.origin : "Not paired", s.paired);
  check(list, "This computer", s.name, !!s.name);
  const screens = s.catalog || [];
  check(list, "Screens found", screens.map(c => c.name + " " + c.width + "×" + c.height + (c.stable ? "" : " (unconfirmed)")).join(", ") || "None", screens.length > 0);
  check(list, "Start with Windows", s.startup ? "On" : "Off", s.startup);
  check(list, "Status", s.message, true);
  for (const w of s.status || []) check(list, "Window " + w.name, w.state + (w.drift ? " · drift " + Math.round(w.drift) + " ms" : ""), w.state === "playing");
  const power = s.power || {};
  check(list, "Keep screens awake", power.status, power.status === "Protection Active");
  if (power.warning) check(list, "Power note", power.warning, true);
  check(list, "Audio outputs", (s.audio || []).map(a => a.label || a.deviceId).join(", ") || "Default", true);
  check(list, "Website setup", s.setup, !!s.setup);
  check(list, "Test layout", s.testPassed ? "Passed" : "None running", true);
  check(list, "Assignments", s.assignments, s.assignments > 0);
  check(list, "Recovery", s.recovery, true);
  check(list, "Playback", s.playback, s.playback === "Playing");
  check(list, "Last sync", s.lastSync ? new Date(s.lastSync).toLocaleString() : "Never", !!s.lastSync);
  check(list, "Network", s.network, s.network === "Connected");
  content.replaceChildren(list);
}

window.chrome.webview.addEventListener("message", e => {
  const m = e.data;
  if (m.type === "state") return show(m.payload);
  const w = waiting.get(m.id);
  if (!w) return;
  waiting.delete(m.id);
  if ("payload" in m) w.resolve(m.payload); else w.reject(new Error(m.message));
});
origin.addEventListener("input", () => { originTouched = true; });
document.getElementById("pair").addEventListener("submit", e => {
  e.preventDefault();
  run("pair", { origin: origin.value.trim(), code: document.getElementById("code").value.trim() });
});
for (const b of document.querySelectorAll("[data-action]")) b.addEventListener("click", () => run(b.dataset.action));
run("hello");
