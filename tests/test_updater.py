"""Runs the built updater in a terminal, in a temporary game folder, against the stand-in web host."""
import io, os, subprocess, sys, zipfile
from pathlib import Path

import pexpect, pytest

ROOT = Path(__file__).resolve().parent.parent
DLL = ROOT / "src/bin/Debug/net10.0/MaGCSL_updater.dll"
RELEASE = {"data/Stage/Start.pxm": "new stage", "Credits.txt": "new credits", "Doukutsu.exe": "new exe",
           "DoConfig.exe": "new doconfig", "Anonymous Pro.ttf": "new font"}
GAME = {"data/old.pxm": "old stage", "Credits.txt": "old credits", "Doukutsu.exe": "old exe", "version": "1.0"}


@pytest.fixture
def host(tmp_path):
    """Starts the stand-in on a free port, serving a release of version 1.2; yields the proxy address."""
    folder = tmp_path / "host/magcsl"
    folder.mkdir(parents=True)
    (folder / "magscl_version.xml").write_text(
        "<update>\n  <version>1.2</version>\n  <description>Two new levels.</description>\n</update>\n")
    with zipfile.ZipFile(folder / "MaGCSL Levels.zip", "w") as zf:
        for name, text in RELEASE.items():
            zf.writestr("MaGCSL Levels/" + name, text)
    server = subprocess.Popen([sys.executable, ROOT / "stubs/mods_host.py", "0", folder.parent],
                              stdout=subprocess.PIPE, text=True)
    yield "http://127.0.0.1:" + server.stdout.readline().rsplit(":", 1)[1].strip()
    server.kill()
    server.wait()


def game(tmp_path, files):
    folder = tmp_path / "game"
    for name, text in files.items():
        (folder / name).parent.mkdir(parents=True, exist_ok=True)
        (folder / name).write_text(text)
    return folder


def snapshot(folder):
    return {p.relative_to(folder).as_posix(): p.read_text() for p in folder.rglob("*") if p.is_file()}


def start(folder, proxy, **env):
    child = pexpect.spawn("dotnet", [str(DLL)], cwd=folder, env=dict(os.environ, http_proxy=proxy, **env),
                          encoding="utf-8", timeout=60)
    child.logfile_read = io.StringIO()
    return child


def finish(child, prompt, key="k", status=0):
    child.expect_exact(prompt)
    child.send(key)
    child.expect(pexpect.EOF)
    child.close()
    assert child.exitstatus == status
    return child.logfile_read.getvalue()


def install(child):
    child.send("y")
    return finish(child, "Done! Press any key to continue")


@pytest.mark.parametrize("env, leftover", [({}, {}), ({"LC_ALL": "fr_FR.UTF-8"}, {}),
                                           ({}, {"MaGCSL Levels/Credits.txt": "older credits"})],
                         ids=["plain", "decimal comma locale", "after a failed update"])
def test_update_offered_and_taken(tmp_path, host, env, leftover):
    folder = game(tmp_path, {**GAME, **leftover})
    child = start(folder, host, **env)
    child.expect_exact("Version 1.0 found")
    child.expect_exact("Version 1.2 found.")
    child.expect_exact("Update log: Two new levels.")
    child.send("x")
    install(child)
    assert snapshot(folder) == {**RELEASE, "version": "1.2"}


def test_update_canceled_when_the_game_is_running(tmp_path, host):
    folder = game(tmp_path, GAME)
    subprocess.run(["chattr", "+i", folder / "Doukutsu.exe"], check=True)
    try:
        child = start(folder, host)
        child.send("y")
        finish(child, "doukutsu.exe could not be deleted", status=1)
    finally:
        subprocess.run(["chattr", "-i", folder / "Doukutsu.exe"], check=True)
    assert snapshot(folder / "old_backup") == {k: v for k, v in GAME.items() if k != "version"}
    assert not (folder / "data").exists() and (folder / "version").read_text() == "1.0"


def test_update_declined(tmp_path, host):
    folder = game(tmp_path, GAME)
    finish(start(folder, host), "Update log: ", "n")
    assert snapshot(folder) == GAME


def test_up_to_date(tmp_path, host):
    folder = game(tmp_path, {**GAME, "version": "1.2"})
    finish(start(folder, host), "No new update found")
    assert snapshot(folder) == {**GAME, "version": "1.2"}


def test_version_file_missing(tmp_path, host):
    files = {k: v for k, v in GAME.items() if k != "version"}
    folder = game(tmp_path, files)
    child = start(folder, host)
    child.expect_exact("The version file has not been found")
    assert "Version 1.2 found." in install(child)
    assert snapshot(folder) == {**RELEASE, "version": "1.2"}


def test_mod_files_missing(tmp_path, host):
    files = {k: v for k, v in GAME.items() if k != "Doukutsu.exe"}
    folder = game(tmp_path, {**files, "DoConfig.exe": "own doconfig"})
    finish(start(folder, host), "Some mod files are missing", "n")
    assert snapshot(folder) == {**files, "DoConfig.exe": "own doconfig"}

    child = start(folder, host)
    child.expect_exact("Some mod files are missing")
    assert "DoConfig not detected" not in install(child)
    assert snapshot(folder) == {**RELEASE, "DoConfig.exe": "own doconfig", "version": "1.2"}
