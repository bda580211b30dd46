// Stand-in for a NeoForge installer processor (the main class of the stand-in processor jar, section 4
// of the stand-in): checks that every --patch file exists, writes its declared output (--output) as a
// copy of --input, and exits 0; a missing file or a bad argument exits 2.
package net.neoforged.installertools;

import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.nio.file.StandardCopyOption;

public final class Processor {
    public static void main(String[] args) throws Exception {
        Path input = null, output = null;
        for (int i = 0; i + 1 < args.length; i += 2) {
            Path value = Paths.get(args[i + 1]);
            switch (args[i]) {
                case "--input": input = value; break;
                case "--output": output = value; break;
                case "--patch":
                    if (!Files.isRegularFile(value)) fail("patch file missing: " + value);
                    break;
                default: fail("unknown argument " + args[i]);
            }
        }
        if (input == null || output == null || !Files.isRegularFile(input)) fail("usage: --input <file> [--patch <file>] --output <file>");
        Files.createDirectories(output.toAbsolutePath().getParent());
        Files.copy(input, output, StandardCopyOption.REPLACE_EXISTING);
        System.out.println("Wrote " + output);
    }

    private static void fail(String message) {
        System.err.println(message);
        System.exit(2);
    }
}
