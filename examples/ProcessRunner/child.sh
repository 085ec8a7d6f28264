#!/bin/sh
# The managed process: one line to stderr, a second of work, then an exit code.
echo "child is failing on purpose" >&2
sleep 1
exit 3
