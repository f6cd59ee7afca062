#!/usr/bin/env bash
# Builds the example plugin and zips it as NewsPlugin.zip (plugin.json, bin/NewsPlugin.dll, Views/) for the Plugins screen.
# A plugin carries no web.config: the root src/Web.config sets Razor up for every plugin's views, and a web.config
# written under the running application would restart it in the middle of the upload.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
mcs -target:library -out:bin/NewsPlugin.dll -r:System.Web.dll -r:../../src/bin/System.Web.Mvc.dll NewsController.cs
rm -f NewsPlugin.zip
python3 -m zipfile -c NewsPlugin.zip plugin.json bin Views
echo "$(pwd)/NewsPlugin.zip"
