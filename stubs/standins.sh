#!/usr/bin/env bash
# Starts the stand-ins for the hosts this machine lacks, runs CMD among them, stops them and
# returns CMD's exit code. Needs root (it writes /dev and mounts a private /sys/bus).
#   FPGA kernel drivers: the /dev/fenbeno_* nodes are 4096-byte regular files (mmap works on them).
#   IIO DAC/ADC drivers: CMD runs in its own mount namespace with a tmpfs on /sys/bus holding
#     iio:device0 in_voltage0..3_raw (ADC readings) and iio:device1..4 out_voltage0_raw (DACs).
#   FPGA application: stubs/fpga_app.py on 127.0.0.1:32000, knowing the FPGA names in
#     FPGA_NAMES (default "fpga0").
#   TPMs: swtpm with fresh state, TPM 2.0 on 127.0.0.1:2321 (storage key at 0x81000001) and
#     TPM 1.2 on 127.0.0.1:2421, owned by stubs/tpm12_owner.py with the well-known secret (20 zero
#     bytes) as owner and SRK secret.
#     The tbs.dll stand-in (stubs/tbs) talks to the port in TBS_TPM_PORT (default 2321).
#   Windows certificate stores: Windows finds the machine store "MY" whatever the case of its
#     name; Mono keeps each store as a folder under /usr/share/.mono/certs named as given, so
#     "MY" is linked to "My" while CMD runs.
# Usage: stubs/standins.sh CMD...
set -u
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
nodes=(/dev/fenbeno_dut_dma0 /dev/fenbeno_cache_dma0 /dev/fenbeno_mmap_gpio0 /dev/fenbeno_mmap_shiftchain0
  /dev/fenbeno_mmap_fpgaversion0 /dev/fenbeno_mmap_crcengine0 /dev/fenbeno_mmap_distributer0
  /dev/fenbeno_mmap_cache1 /dev/fenbeno_mmap_dut{1..8})
pids=()
certs=/usr/share/.mono/certs
my_link=

stop() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null; wait "$p" 2>/dev/null; done
  for f in "$work"/*.pid; do [ -e "$f" ] && kill "$(cat "$f")" 2>/dev/null; done
  rm -f "${nodes[@]}"
  [ -n "$my_link" ] && rm -f "$certs/MY"
  rm -rf "$work"
}
trap stop EXIT

for n in "${nodes[@]}"; do head -c 4096 /dev/zero > "$n"; done
mkdir -p "$certs/My"
[ -e "$certs/MY" ] || { ln -s My "$certs/MY" && my_link=1; }

python3 "$here/fpga_app.py" 32000 "$work/fpga.ready" ${FPGA_NAMES:-fpga0} &
pids+=($!)
for _ in $(seq 50); do [ -e "$work/fpga.ready" ] && break; sleep 0.1; done
[ -e "$work/fpga.ready" ] || { echo "standins: the FPGA application stand-in did not start" >&2; exit 1; }

# start_tpm NAME PORT SETUP-FLAGS...: fresh state, then the TPM on PORT (control channel on PORT+1)
start_tpm() {
  local name=$1 port=$2 version=()
  shift 2
  [ "$1" = --tpm2 ] && version=(--tpm2)
  mkdir -p "$work/$name"
  swtpm_setup --tpmstate "$work/$name" --overwrite "$@" >"$work/$name.log" 2>&1 \
    || { cat "$work/$name.log" >&2; echo "standins: swtpm_setup failed for $name" >&2; exit 1; }
  swtpm socket "${version[@]}" --tpmstate dir="$work/$name" --flags startup-clear --daemon --pid file="$work/$name.pid" \
    --server type=tcp,port="$port",bindaddr=127.0.0.1 --ctrl type=tcp,port=$((port + 1)),bindaddr=127.0.0.1 \
    || { echo "standins: swtpm did not start for $name" >&2; exit 1; }
}
start_tpm tpm2 2321 --tpm2 --create-spk
start_tpm tpm12 2421 --createek
python3 "$here/tpm12_owner.py" 2421 || exit 1

unshare -m bash -c '
  set -e
  mount -t tmpfs standins /sys/bus
  d=/sys/bus/iio/devices
  mkdir -p "$d/iio:device0" "$d/iio:device1" "$d/iio:device2" "$d/iio:device3" "$d/iio:device4"
  echo 800 > "$d/iio:device0/in_voltage0_raw"
  echo 120 > "$d/iio:device0/in_voltage1_raw"
  echo 720 > "$d/iio:device0/in_voltage2_raw"
  echo 60 > "$d/iio:device0/in_voltage3_raw"
  for i in 1 2 3 4; do echo 0 > "$d/iio:device$i/out_voltage0_raw"; done
  set +e
  "$@"
' standins "$@"
