# Run environment of the stand-ins; source it (from anywhere): native stand-ins first on
# LD_LIBRARY_PATH, Mono settings, and a fresh seeded configuration (registry, EPA store, WMI data).
_stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
case ":${LD_LIBRARY_PATH:-}:" in
    ":$_stubs/out:"*) ;;
    *) export LD_LIBRARY_PATH="$_stubs/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" ;;
esac
export MONO_IOMAP=all
export PROCESSOR_ARCHITECTURE="${PROCESSOR_ARCHITECTURE:-AMD64}"
case "${STUBS_RUN:-}" in /tmp/stubs-run.*) rm -rf "$STUBS_RUN" ;; esac
export STUBS_RUN="$(mktemp -d /tmp/stubs-run.XXXXXX)"
export MONO_REGISTRY_PATH="$STUBS_RUN/registry"
export Simatic_OAM="$_stubs/out/SimaticOAM" Simatic_OAM_DATA="$STUBS_RUN/oamdata"
export STUBS_WMI_DATA="$_stubs/data/wmi.xml"
_ld64="/usr/share/Siemens/Automation/Simatic OAM/data"   # Mono's CommonApplicationData
rm -rf "$_ld64/logdevices" "$_ld64/lognames" "$Simatic_OAM/meta"
mkdir -p "$Simatic_OAM_DATA/data" "$MONO_REGISTRY_PATH/LocalMachine" "$_ld64/logdevices" "$_ld64/lognames"
# seed.txt -> Mono registry folders (values.xml per key, lower-case names) and the 64-bit XML files
awk -v reg="$MONO_REGISTRY_PATH/LocalMachine" -v ld64="$_ld64" -v oam="$Simatic_OAM" -v data="$Simatic_OAM_DATA" '
function esc(s) { gsub(/&/, "\\&amp;", s); gsub(/</, "\\&lt;", s); gsub(/>/, "\\&gt;", s); gsub(/"/, "\\&quot;", s); return s }
function regdir(p) { p = tolower(p); gsub(/\\/, "/", p); return reg "/" p }
function side(s, i,  a) { if (split(s, a, / \| /) < 2) a[2] = a[1]; return a[i] }
function add(file, key, v) { if (!((file, key) in body)) { kn[file, ++kc[file]] = key; body[file, key] = "" } body[file, key] = body[file, key] v }
function value(line,  eq, name, val, key, i, n, t, v) {
    eq = index(line, "="); name = substr(line, 1, eq - 1); val = substr(line, eq + 1)
    key = ""; if ((i = match(name, /\\[^\\]*$/))) { key = substr(name, 1, i - 1); name = substr(name, i + 1) }
    for (n = 1; n <= 2; n++) {
        if (!tgt[n]) continue
        v = side(val, n); sub(/@OAM@/, oam, v); sub(/@DATA@/, data, v)
        t = "string"; if (v ~ /^dword:/) { t = "int"; v = substr(v, 7) }
        v = "<value name=\"" esc(name) "\"\ntype=\"" t "\">" esc(v) "</value>\n"
        if (kind[n] == "xml") { add(tgt[n], key, v); xml[tgt[n]] = 1 }
        else if (kind[n] == "flat") add(tgt[n], "", v)
        else add(regdir(tgt[n] (key == "" ? "" : "\\" key)) "/values.xml", "", v)
    }
}
function emit(line,  m, i) {
    if (line ~ /^@[A-Z]+@$/) { m = substr(line, 2, length(line) - 2); for (i = 1; i <= mn[m]; i++) emit(ml[m, i]) }
    else if (line ~ /=/) value(line)
}
NR == FNR { if ($0 ~ /^\[MACRO /) { cur = substr($0, 8, length($0) - 8) } else if ($0 ~ /^\[/) cur = ""
            else if (cur != "" && $0 !~ /^(#|$)/) ml[cur, ++mn[cur]] = $0; next }
/^(#|$)/ { next }
/^\[/ {
    split(substr($0, 2, length($0) - 2), h, " "); typ = h[1]; name = substr($0, length(typ) + 3, length($0) - length(typ) - 3)
    tgt[1] = tgt[2] = ""; kind[1] = "xml"; kind[2] = "reg"
    if (typ == "REG") { tgt[2] = name }
    else if (typ == "LD") { tgt[1] = ld64 "/logdevices/" side(name, 1) ".xml"; tgt[2] = "SOFTWARE\\Siemens\\SINEC\\LogDevices\\" side(name, 2) }
    else if (typ == "LN") { tgt[1] = ld64 "/lognames/" side(name, 1) ".xml"; tgt[2] = "SOFTWARE\\Siemens\\SINEC\\LogNames\\" side(name, 2) }
    else if (typ == "DEF") { tgt[1] = oam "/meta/logdevices/" side(name, 1) ".xml"; tgt[2] = "SOFTWARE\\Siemens\\SINEC\\DefLogDevices\\" side(name, 2) }
    else if (typ == "META") { tgt[1] = oam "/meta/" name ".xml"; kind[1] = "flat" }
    root[tgt[1]] = (typ == "LN") ? "logname" : "logdevice"
    next }
{ emit($0) }
END {
    for (f in kc) {
        d = f; sub(/\/[^\/]*$/, "", d); system("mkdir -p \"" d "\"")
        x = xml[f]
        printf "%s", (x ? "<" root[f] ">\n" : "<values>\n") > f
        for (i = 1; i <= kc[f]; i++) printf "%s%s%s", (x ? "<key path=\"" esc(kn[f, i]) "\">\n" : ""), body[f, kn[f, i]], (x ? "</key>\n" : "") > f
        printf "%s", (x ? "</" root[f] ">\n" : "</values>\n") > f
        close(f)
    }
}' "$_stubs/data/seed.txt" "$_stubs/data/seed.txt"
for _seed in "$_stubs"/native/*/seed.sh; do
    [ -f "$_seed" ] && . "$_seed"
done
unset _stubs _ld64 _seed
