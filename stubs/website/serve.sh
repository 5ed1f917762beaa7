# Stand-in for the guild website: trusts the ASP.NET Core development certificate for this HOME,
# starts the stand-in at https://localhost:5443 in the background, waits until it answers and stops
# it when the calling script exits. Source it: . stubs/website/serve.sh
website_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
dotnet dev-certs https --trust >/dev/null 2>&1 || true
dotnet build "$website_dir/PelleTia.Website.csproj" -v quiet -nologo
dotnet "$website_dir/bin/Debug/net10.0/PelleTia.Website.dll" > "$website_dir/website.log" 2>&1 &
website_pid=$!
trap 'kill $website_pid 2>/dev/null' EXIT
for _ in $(seq 60); do
  (exec 3<>/dev/tcp/localhost/5443) 2>/dev/null && break
  kill -0 "$website_pid" 2>/dev/null || { cat "$website_dir/website.log" >&2; exit 1; }
  sleep 1
done
echo "Website stand-in running at https://localhost:5443 (log: $website_dir/website.log)"
