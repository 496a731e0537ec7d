# Stand-in for LibreOffice's .NET bridge (helper side): not LibreOffice's code. It starts a real
# headless LibreOffice, connects to it through python3-uno and carries out the calls that the C#
# stub (UnoBridge.cs) sends, one line of JSON each way over stdin and stdout.
import json, os, shutil, signal, subprocess, sys, tempfile, time
import uno

objects = {}
local = uno.getComponentContext()
reflection = local.ServiceManager.createInstanceWithContext("com.sun.star.reflection.CoreReflection", local)


def encode(value):
    if type(value).__name__ == "pyuno":
        objects[len(objects) + 1] = value
        return {"$o": len(objects)}
    if hasattr(value, "typeName"):
        fields = {f.Name: encode(getattr(value, f.Name)) for f in reflection.forName(value.typeName).getFields()}
        fields["$s"] = value.typeName
        return fields
    return value


def decode(value):
    if isinstance(value, list):
        return tuple(decode(v) for v in value)
    if not isinstance(value, dict):
        return value
    if "$o" in value:
        return objects[value["$o"]]
    if "$a" in value:
        inner = decode(value["v"])
        return uno.Any(value["$a"], inner) if value["$a"] else inner
    struct = uno.createUnoStruct(value["$s"])
    for name, field in value.items():
        if name != "$s":
            setattr(struct, name, decode(field))
    return struct


def start_office():
    profile = tempfile.mkdtemp(prefix="addpix-office-")
    pipe = os.path.basename(profile)
    office = subprocess.Popen(
        ["soffice", "--headless", "--invisible", "--norestore", "--nologo", "--nodefault",
         "-env:UserInstallation=" + uno.systemPathToFileUrl(profile), "--accept=pipe,name=%s;urp;" % pipe],
        stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, start_new_session=True)
    resolver = local.ServiceManager.createInstanceWithContext("com.sun.star.bridge.UnoUrlResolver", local)
    while True:
        try:
            return office, profile, resolver.resolve("uno:pipe,name=%s;urp;StarOffice.ComponentContext" % pipe)
        except Exception:
            if office.poll() is not None:
                raise
            time.sleep(0.25)


def main():
    sys.stdin.reconfigure(encoding="utf-8")
    office, profile, context = start_office()
    print(json.dumps(encode(context)), flush=True)
    for line in sys.stdin:
        call = json.loads(line)
        try:
            if call["m"] == "Equals":  # System.Object.Equals on a proxy: the same UNO object
                result = objects[call["o"]] == decode(call["a"][0])
            else:
                result = uno.invoke(objects[call["o"]], call["m"], decode(call["a"]))
            answer = {"r": encode(result)}
        except Exception as error:
            answer = {"e": getattr(error, "typeName", type(error).__name__),
                      "m": getattr(error, "Message", str(error))}
        print(json.dumps(answer), flush=True)
    # the program has ended: if it left its office running, close the documents (which removes
    # their lock files) and end the office
    try:
        desktop = context.getServiceManager().createInstanceWithContext("com.sun.star.frame.Desktop", context)
        documents = desktop.getComponents().createEnumeration()
        while documents.hasMoreElements():
            documents.nextElement().close(True)
        desktop.terminate()
    except Exception:
        pass
    try:
        office.wait(10)
    except subprocess.TimeoutExpired:
        os.killpg(office.pid, signal.SIGKILL)
        office.wait()
    shutil.rmtree(profile, ignore_errors=True)


main()
