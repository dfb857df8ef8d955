#!/bin/sh
# Uploaded to macOS hosts by the detection. With -version it prints the version of the installed
# agent package, or n/a, on one line.
if [ "$1" = "-version" ]; then
	pkg=`pkgutil --pkgs | grep -i besagent | head -n 1`
	if [ -n "$pkg" ]; then
		printf '%s\n' "`pkgutil --pkg-info "$pkg" | sed -n 's/^version: //p'`"
	else
		printf 'n/a\n'
	fi
fi
