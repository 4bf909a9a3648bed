#!/bin/sh
# Support tool of the example: says which folder it was given and whether it exists.
if [ -d "$1" ]; then echo "Folder $1 is ready"; else echo "Folder $1 is missing"; fi
