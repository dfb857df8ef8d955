#!/bin/sh
# Uploaded to macOS hosts and run as: sh /tmp/InstallBESAgent.sh <package file>. The installer takes
# the masthead (actionsite.afxm) and the client settings (clientsettings.cfg) from the package's
# folder, /tmp, where they were uploaded beside it.
cd /tmp || exit 1
installer -pkg "/tmp/$1" -target /
