#!/bin/sh
# Test program the jig deploys to the console stand-in and executes there (NetworkLoader).
echo "netload test program: console ready"
