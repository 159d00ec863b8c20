#!/bin/sh
# Stand-in for the installation's pre-launch hook, which the watchdog runs before each daemon start.
echo "prelaunch: stdout line"
echo "prelaunch: stderr line" >&2
