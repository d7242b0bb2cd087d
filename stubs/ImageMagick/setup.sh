#!/bin/sh
# Stand-in setup for ImageMagick's magick on Linux (run as root): installs Debian's ImageMagick 6,
# which reads and writes HEIC, tesseract for OCR and heif-enc for the tests, puts ghostscript's sRGB
# profile beside magick as sRGB.icc, and lets ImageMagick read and write PDF.
set -e
here=$(dirname "$0")
packages="imagemagick tesseract-ocr libgs-common libheif-examples"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages
fi
cp /usr/share/color/icc/ghostscript/srgb.icc "$here/sRGB.icc"
sed -i 's|<policy domain="coder" rights="none" pattern="PDF" />|<policy domain="coder" rights="read\|write" pattern="PDF" />|' /etc/ImageMagick-6/policy.xml
