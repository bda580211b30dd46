// Stand-in for the game's client (the main class of the stand-in client jar, section 4 of the stand-in):
// writes its arguments and class path to stdout and to logs/latest.log under its working directory,
// then exits 0.
package net.minecraft.client.main;

import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;

public final class Main {
    public static void main(String[] args) throws Exception {
        StringBuilder text = new StringBuilder("Stand-in game started\n");
        for (String arg : args) text.append("arg: ").append(arg).append('\n');
        text.append("classpath: ").append(System.getProperty("java.class.path")).append('\n');
        System.out.print(text);
        Path log = Paths.get("logs", "latest.log");
        Files.createDirectories(log.getParent());
        Files.write(log, text.toString().getBytes(StandardCharsets.UTF_8));
    }
}
