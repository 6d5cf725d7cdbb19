#!/usr/bin/env bash
# Starts PleasePayMe on this machine: PostgreSQL (started if it is down), the Yandex stand-in
# (stubs/YandexOAuth) on 127.0.0.1:5055 and the API on 127.0.0.1:5080. Any App__* or
# ConnectionStrings__Default already in the environment wins over the local values below.
set -euo pipefail
cd "$(dirname "$0")"
bash .ci/postgres
dotnet build PleasePayMe.slnx -v quiet -nologo

export ConnectionStrings__Default="${ConnectionStrings__Default:-Host=127.0.0.1;Port=5432;Database=pleasepayme;Username=pleasepayme;Password=pleasepayme}"
export App__ApiToken="${App__ApiToken:-local-api-token}"
export App__JwtSecret="${App__JwtSecret:-local-jwt-secret-0123456789abcdef0123456789}"
export App__YandexClientId="${App__YandexClientId:-pleasepayme-local}"
export App__YandexClientSecret="${App__YandexClientSecret:-pleasepayme-local-secret}"
export App__YandexRedirectUri="${App__YandexRedirectUri:-http://127.0.0.1:5080/Account/Login}"
export App__PublicWebOrigin="${App__PublicWebOrigin:-http://127.0.0.1:5080}"
export App__YandexOAuthBaseUrl="${App__YandexOAuthBaseUrl:-http://127.0.0.1:5055}"
export App__YandexLoginBaseUrl="${App__YandexLoginBaseUrl:-http://127.0.0.1:5055}"

dotnet run --no-build --project stubs/YandexOAuth -- --urls http://127.0.0.1:5055 \
  --ClientId "$App__YandexClientId" --ClientSecret "$App__YandexClientSecret" &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
dotnet run --no-build --project src/PleasePayMe.Api -- --urls http://127.0.0.1:5080
