# Stand-in for the bot's Python code that the code server holds: counts its runs in database.jdb beside it.
import os

db = os.path.join(os.path.dirname(os.path.abspath(__file__)), "database.jdb")
count = int(open(db).read()) + 1 if os.path.exists(db) else 1
open(db, "w").write(str(count))
print("Run", count)
