#!/bin/sh
# Stand-in for the Windows registry keys the client expects to exist: creates
# HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run (autostart, 001 Initializer.registerAutoStart)
# in Mono's file registry, where each key is a folder (names lower-case) under ~/.mono/registry.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
