@echo off
echo Programming P174V120.hex through COM2
