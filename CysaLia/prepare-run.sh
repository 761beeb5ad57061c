#!/bin/sh
# Prepares a client run against the replacement server (stubs/BimServer) on 127.0.0.1:PORT:
# build/config.json chooses the server, build/CysaLia.exe.config sends uploads to its /nos path,
# and config.db (in the client's app-data folder) holds the first user of the seed file signed in,
# with its tokens and the root folder ROOT (created unless NOROOT is set).
# usage: sh CysaLia/prepare-run.sh [PORT] [ROOT] [SEED]
PORT=${1:-8080}
ROOT=${2:-$HOME/CYSALIA}
SEED=${3:-stubs/BimServer/seed.json}
printf '{"ServerAddress":{"ServerType":{"prod":"http://127.0.0.1:%s"},"IsUsed":"prod","URLVirtualPath":"/c/#"}}\n' "$PORT" > build/config.json
sed -i -e '/key="NosUploadUrl"/d' -e "s#</appSettings>#  <add key=\"NosUploadUrl\" value=\"http://127.0.0.1:$PORT/nos\" />\n  </appSettings>#" build/CysaLia.exe.config
[ -n "$NOROOT" ] || mkdir -p "$ROOT"
python3 - "$ROOT" "$SEED" <<'PY'
import json, os, sqlite3, sys
root, seed = sys.argv[1], sys.argv[2]
u = json.load(open(seed))["users"][0]
data = os.path.join(os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "CysaLia")
os.makedirs(data, exist_ok=True)
db = sqlite3.connect(os.path.join(data, "config.db"))
db.execute('create table if not exists "UserInfo" ("user_id" varchar(255) primary key not null, "true_name" varchar(255), '
           '"user_name" varchar(255), "user_tel" varchar(255), "token" varchar(255), "rtoken" varchar(255), '
           '"folder_path" varchar(1024), "isLastLogin" integer)')
db.execute('update "UserInfo" set "isLastLogin" = 0')
db.execute('insert or replace into "UserInfo" values (?, ?, ?, ?, ?, ?, ?, 1)',
           (u["userId"], u["trueName"], u["userId"], u["tel"], u["accessToken"], u["refreshToken"], root))
db.commit()
print("config.db:", u["userId"], u["trueName"], "root", root)
PY
