#!/usr/bin/env python3
"""Stand-in for the alerting host's part in starting AMMTREST, which can't be had here.

Usage: python3 stubs/alert_host.py <InstallType> <WebhookURL> <TeamsTitle> <ten field values>
The field values come in report order: computer, product, date, time, trap name, source,
event ID (such as "Error ( 00001234 )"), message, action, alert type.
It writes the registry values AMMTREST reads into Mono's registry store ($MONO_REGISTRY_PATH,
else /etc/mono/registry), writes the report file into TempDir, starts AMMTREST under mono and
prints its exit status.
"""
import os
import subprocess
import sys
import tempfile
from xml.sax.saxutils import escape

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, "src", "bin", "Debug", "net48", "AMMTREST.exe")
ALERTMAN = r"SOFTWARE\CALTETIX\ESMAlertMan"
EVENTSETTING = r"SOFTWARE\CALTETIX\NVBASE\AlertViewer\ReportTable\EventTriggerReport\EventSetting"
EVENTID_STARTSTR = " ( "


def set_values(key, values):
    """Writes a key's string values as Mono's registry keeps them: one values.xml per key."""
    store = os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry")
    folder = os.path.join(store, "LocalMachine", *key.lower().split("\\"))
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "values.xml"), "w", encoding="utf-8") as f:
        f.write("<values>\n")
        for name, value in values.items():
            f.write('<value name="%s"\ntype="string">%s</value>\n' % (escape(name, {'"': "&quot;"}), escape(value)))
        f.write("</values>\n")


def main(argv):
    if len(argv) != 13:
        sys.exit(__doc__)
    install_type, url, title, fields = argv[0], argv[1], argv[2], argv[3:]
    temp_dir = os.path.join(tempfile.gettempdir(), "ammtrest")
    os.makedirs(temp_dir, exist_ok=True)
    set_values(ALERTMAN, {"TempDir": temp_dir + "\\", "InstallType": install_type})

    # The event ID is taken as AMMTREST takes it: 8 characters after the start marker.
    event_id = fields[6]
    start = event_id.find(EVENTID_STARTSTR) + len(EVENTID_STARTSTR)
    source = fields[5]
    set_values("\\".join([EVENTSETTING, source, event_id[start:start + 8], "MS Teams"]),
               {"WebhookURL": url, "TeamsTitle": title})

    # Each field: its byte length in the system default encoding (UTF-8 under Mono on Linux)
    # as 8 digits, then the value. AMMTREST reads the file in Shift_JIS unless InstallType is US.
    report = "".join("%08d%s" % (len(v.encode("utf-8")), v) for v in fields)
    encoding = "utf-8" if install_type.upper() == "US" else "shift_jis"
    name = "AMMTREST_%d.rpt" % os.getpid()
    with open(os.path.join(temp_dir, name), "w", encoding=encoding, newline="") as f:
        f.write(report)

    env = dict(os.environ, MONO_IOMAP="all")
    code = subprocess.call(["mono", EXE, name], env=env)
    print("AMMTREST exit status: %d (low 8 bits; full code in %s)" % (code, os.path.join(temp_dir, "AMMTREST.log")))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
