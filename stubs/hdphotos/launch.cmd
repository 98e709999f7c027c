#!/bin/sh
# Stand-in for the HD Photos application's launch.cmd, an outside program: it records the
# arguments it was started with, one a line, in launch.log beside itself, and exits.
for argument in "$@"; do
  printf '%s\n' "$argument"
done > "$(dirname "$0")/launch.log"
