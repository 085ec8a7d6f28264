#!/bin/sh
# The intermission batch, run before each delayed restart.
echo "intermission ran" >&2
