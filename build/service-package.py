#!/usr/bin/env python3
"""Lays a built service program out as <folder>/payload and writes <folder>/manifest.json,
the package that ServicePackageManifest.Parse and the service installer read."""
import hashlib, json, os, shutil, stat, sys

source, entry, folder = sys.argv[1], sys.argv[2], sys.argv[3]
payload = os.path.join(folder, "payload")
shutil.rmtree(payload, ignore_errors=True)
# Links are copied as files: the installer takes regular files and directories only.
shutil.copytree(source, payload, symlinks=False)
directories, files = [], []
for root, dirs, names in os.walk(payload):
    relative = os.path.relpath(root, payload).replace(os.sep, "/")
    prefix = "" if relative == "." else relative + "/"
    directories += [prefix + d for d in dirs]
    for name in names:
        path = os.path.join(root, name)
        with open(path, "rb") as handle:
            digest = hashlib.sha256(handle.read()).hexdigest()
        files.append({"path": prefix + name, "length": os.path.getsize(path), "sha256": digest,
                      "executable": bool(os.stat(path).st_mode & stat.S_IXUSR)})
manifest = {"format": 1, "entryPoint": entry, "directories": sorted(directories),
            "files": sorted(files, key=lambda f: f["path"])}
with open(os.path.join(folder, "manifest.json"), "w") as out:
    json.dump(manifest, out)
