"""The jobs of ../shared/JOBS.md: each test runs the built NexusPrint.exe under Mono (MONO_IOMAP=all) and Xvfb in a copy of
the build output, against the server stand-in, and reads bin\\, the day's log, the windows and the config file."""
import datetime, os, shutil, signal, subprocess, sys, time
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
MODULES = os.path.join(ROOT, "build", "modules")
MAIN = os.path.join(MODULES, "ManageEcrPrint.dll")
COMMON = os.path.join(MODULES, "EcrPrintCommon.dll")
STORED = [[MAIN, "1.0.0.0", "49"], [COMMON, "1.0.0.0", "50"]]


def read(path):
	with open(path, "rb") as f:
		return f.read()


def windows(name):
	return subprocess.run(["xdotool", "search", "--name", name], capture_output=True, text=True).stdout.split()


def wait(condition, what, timeout=60):
	end = time.time() + timeout
	while time.time() < end:
		result = condition()
		if result:
			return result
		time.sleep(0.5)
	raise AssertionError("timed out waiting for " + what)


def window(name, timeout=60):
	return wait(lambda: windows(name), "a window named " + name, timeout)[0]


def close_box():
	button = window("^OK$")

	def press():
		subprocess.run(["xdotool", "windowfocus", button], stderr=subprocess.DEVNULL)
		subprocess.run(["xdotool", "key", "Return"])
		time.sleep(1)
		return button not in windows("^OK$")
	wait(press, "the box to close", 20)


@pytest.fixture(scope="session", autouse=True)
def display():
	read_end, write_end = os.pipe()
	xvfb = subprocess.Popen(["Xvfb", "-displayfd", str(write_end), "-screen", "0", "1024x768x24"], pass_fds=[write_end], stderr=subprocess.DEVNULL)
	os.close(write_end)
	os.environ["DISPLAY"] = ":" + os.read(read_end, 16).decode().strip()
	yield
	xvfb.terminate()
	xvfb.wait()


@pytest.fixture
def server():
	started = []

	def start(modules=STORED, browser=False):
		command = [sys.executable, os.path.join(ROOT, "stubs", "sqlserver.py"), "--password", "<sa-password>"] + (["--browser"] if browser else [])
		for module in modules:
			command += ["--module"] + module
		started.append(subprocess.Popen(command, stdout=subprocess.PIPE, text=True))
		return int(started[-1].stdout.readline().rsplit(":", 1)[1])
	yield start
	for process in started:
		process.terminate()
		process.wait()


class Launcher:
	def __init__(self, path):
		self.path, self.processes = path, []
		shutil.copytree(os.path.join(ROOT, "build", "app"), path, ignore=shutil.ignore_patterns("Local", "bin"))
		os.makedirs(os.path.join(path, "bin"))

	def file(self, *parts):
		return os.path.join(self.path, *parts)

	def server(self, computer):
		os.makedirs(self.file("Local"), exist_ok=True)
		with open(self.file("Local", "setari.ini"), "w") as f:
			f.write("[Server]\r\nCOMPUTER=%s\r\n" % computer)

	def start(self, *args):
		self.processes.append(subprocess.Popen(["mono", "NexusPrint.exe"] + list(args), cwd=self.path, env=dict(os.environ, MONO_IOMAP="all"),
			start_new_session=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL))
		return self.processes[-1]

	def log(self):
		path = self.file("Local", "Log", "EcrPrint_" + datetime.date.today().strftime("%d.%m.%Y") + ".log")
		return read(path).decode("utf-8", "replace") if os.path.exists(path) else ""

	def stop(self):
		for process in self.processes:
			try:
				os.killpg(process.pid, signal.SIGKILL)
			except ProcessLookupError:
				pass
			process.wait()


@pytest.fixture
def launcher(tmp_path):
	app = Launcher(str(tmp_path / "app"))
	yield app
	app.stop()


def test_job1_start_writes_the_modules_of_application_49_and_opens_the_main_module(server, launcher):
	launcher.server("127.0.0.1,%d" % server())
	launcher.start()
	window("^NexusPrint$")
	assert read(launcher.file("bin", "ManageEcrPrint.dll")) == read(MAIN)


def test_job2_module_with_the_tables_version_is_left_as_it_is(server, launcher):
	kept = read(MAIN) + b"\0"
	with open(launcher.file("bin", "ManageEcrPrint.dll"), "wb") as f:
		f.write(kept)
	launcher.server("127.0.0.1,%d" % server())
	launcher.start()
	window("^NexusPrint$")
	assert read(launcher.file("bin", "ManageEcrPrint.dll")) == kept


def test_module_of_another_version_is_replaced(server, launcher):
	with open(launcher.file("bin", "ManageEcrPrint.dll"), "wb") as f:
		f.write(read(MAIN) + b"\0")
	launcher.server("127.0.0.1,%d" % server([[MAIN, "1.0.0.1", "49"], STORED[1]]))
	launcher.start()
	window("^NexusPrint$")
	assert read(launcher.file("bin", "ManageEcrPrint.dll")) == read(MAIN)


def test_job3_without_setari_ini_the_local_named_instance_is_reached(server, launcher):
	server(browser=True)
	launcher.start()
	window("^NexusPrint$")
	assert read(launcher.file("bin", "ManageEcrPrint.dll")) == read(MAIN)


def test_job4_an_inno_setup_session_is_reported_and_the_start_goes_on_with_bin_as_it_is(server, launcher):
	kept = read(MAIN) + b"\0"
	with open(launcher.file("bin", "ManageEcrPrint.dll"), "wb") as f:
		f.write(kept)
	shutil.copy(COMMON, launcher.file("bin"))
	port = server([[MAIN, "1.0.0.1", "49"], STORED[1]])
	setup = subprocess.Popen(["csharp", "-r:System.Data", "-e", 'var c = new System.Data.SqlClient.SqlConnection("Data Source=127.0.0.1,%d;'
		'User ID=sa;Password=<sa-password>;Application Name=Inno Setup"); c.Open(); System.Console.WriteLine("open"); '
		'System.Threading.Thread.Sleep(120000);' % port], stdout=subprocess.PIPE, text=True, start_new_session=True)
	try:
		assert setup.stdout.readline().strip() == "open"
		launcher.server("127.0.0.1,%d" % port)
		launcher.start()
		window("^Eroare$")
		close_box()
		window("^NexusPrint$")
		assert "Serverul Nortedor este in curs de actualizare." in launcher.log()
		assert read(launcher.file("bin", "ManageEcrPrint.dll")) == kept
	finally:
		os.killpg(setup.pid, signal.SIGKILL)
		setup.wait()


def test_job5_without_modules_of_application_49_the_main_module_is_not_started(server, launcher):
	launcher.server("127.0.0.1,%d" % server([STORED[1]]))
	process = launcher.start()
	window("^Eroare$")
	close_box()
	assert process.wait(30) == 0
	assert "In baza de date nu exista modulele aferente aplicatiei NexusPrint!" in launcher.log()
	assert os.listdir(launcher.file("bin")) == []


def test_job6_offline_start_logs_why_and_opens_the_main_module_from_bin(launcher):
	for module in (MAIN, COMMON):
		shutil.copy(module, launcher.file("bin"))
	launcher.server("127.0.0.1,1")
	launcher.start()
	# Mono's Windows Forms asks for its accessibility assembly at start; offline, the launcher says it can't fetch it.
	while not windows("^NexusPrint$"):
		wait(lambda: windows("^OK$") or windows("^NexusPrint$"), "a box or the main window", 60)
		if windows("^OK$"):
			close_box()
	assert "Serverul de baze de date nu este pornit" in launcher.log()


def test_job7_a_dependency_missing_from_bin_is_fetched_by_name_unless_nd_is_given(server, launcher):
	launcher.server("127.0.0.1,%d" % server())
	launcher.start("/nd")
	window("^Eroare incarcare aplicatie$")
	assert not os.path.exists(launcher.file("bin", "EcrPrintCommon.dll"))
	launcher.stop()
	launcher.start()
	window("^NexusPrint$")
	assert read(launcher.file("bin", "EcrPrintCommon.dll")) == read(COMMON)


def test_job8_wrong_probing_path_is_corrected_and_the_launcher_restarts(server, launcher):
	config = launcher.file("NexusPrint.exe.config")
	with open(config) as f:
		text = f.read()
	with open(config, "w") as f:
		f.write(text.replace('privatePath="bin;bin\\ax"', 'privatePath="bin"'))
	launcher.server("127.0.0.1,%d" % server())
	assert launcher.start().wait(30) == 1
	assert 'privatePath="bin;bin\\ax"' in read(config).decode()
	window("^NexusPrint$")


def test_job9_a_failure_is_shown_in_a_box_and_logged_after_it_is_closed(server, launcher):
	os.makedirs(launcher.file("bin", "ManageEcrPrint.dll"))
	launcher.server("127.0.0.1,%d" % server())
	launcher.start()
	window("^Eroare$")
	assert "Exe error" not in launcher.log()
	close_box()
	wait(lambda: "Exe error" in launcher.log(), "the log line")
