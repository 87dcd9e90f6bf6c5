// Stand-in for the game, soldatra.jar, which is not rebuilt here: it appends a few lines to
// soldatra-jar.log and runs until it is stopped, or exits at once with STANDIN_EXIT when that
// holds a nonzero number.
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.nio.file.StandardOpenOption;

public class SoldatraStandIn {
    public static void main(String[] args) throws Exception {
        String base = System.getenv("LOCALAPPDATA");
        if (base == null) base = System.getenv("XDG_DATA_HOME");
        if (base == null) base = System.getProperty("user.home") + "/.local/share";
        Path log = Files.createDirectories(Paths.get(base, "SOLDATRA")).resolve("soldatra-jar.log");
        String exit = System.getenv("STANDIN_EXIT");
        int code = exit == null ? 0 : Integer.parseInt(exit.trim());
        append(log, "stand-in game start pid=" + ProcessHandle.current().pid());
        append(log, "working folder " + Paths.get("").toAbsolutePath());
        if (code != 0) {
            append(log, "error: stand-in game exits with code " + code);
            System.exit(code);
        }
        Thread.sleep(Long.MAX_VALUE);
    }

    private static void append(Path log, String line) throws Exception {
        Files.write(log, (line + System.lineSeparator()).getBytes(),
            StandardOpenOption.CREATE, StandardOpenOption.APPEND);
    }
}
