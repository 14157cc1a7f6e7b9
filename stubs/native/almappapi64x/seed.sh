# Seeding for the licence manager stand-in (almappapi64x.c): registry value
# HKLM\SOFTWARE\Siemens\AUTSW\Global "Sharedpath" names the folder holding SWS/almappapi64x.dll
# (stubs/out/alm, made by this folder's `copies`). Mono keeps HKLM as files under
# MONO_REGISTRY_PATH, one folder a key (lower case) with a values.xml.
_alm_key="$MONO_REGISTRY_PATH/LocalMachine/software/siemens/autsw/global"
mkdir -p "$_alm_key"
printf '<values>\n<value name="Sharedpath"\ntype="string">%s</value>\n</values>\n' \
  "$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)/out/alm" > "$_alm_key/values.xml"
unset _alm_key
