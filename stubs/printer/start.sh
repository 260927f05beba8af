#!/usr/bin/env bash
# Stands in for the NG label printer the jig PC prints to through System.Drawing.Printing: Mono
# prints through CUPS, so this starts Debian's cupsd (if not running) with a default print-to-file
# queue "NgPrinter" (CUPS-PDF: each label lands as a PDF in the printing user's ~/PDF).
set -euo pipefail
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO="sudo"
# Each job gets its own file (job ID in the name) instead of replacing the last one.
grep -q '^Label 1' /etc/cups/cups-pdf.conf || echo 'Label 1' | $SUDO tee -a /etc/cups/cups-pdf.conf >/dev/null
running() { lpstat -r 2>/dev/null | grep -q 'scheduler is running'; } # lpstat -r exits 0 either way
running || $SUDO /usr/sbin/cupsd
for i in $(seq 50); do running && break; sleep 0.1; done
lpstat -v NgPrinter >/dev/null 2>&1 || $SUDO lpadmin -p NgPrinter -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd 2>/dev/null
$SUDO lpadmin -d NgPrinter
