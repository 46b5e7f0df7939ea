#!/usr/bin/env bash
# Stand-in for a Z-Wave controller on a serial port: a pseudo-terminal at PATH that sends back
# every byte written to it. Needs socat (Debian package socat).
# Usage: bash stubs/echo-device.sh PATH
set -e
exec socat pty,raw,echo=0,link="${1:?usage: echo-device.sh PATH}" exec:cat
