/*
 * Starts the desktop shell with a true flag and the command line unchanged.
 */
using System;
using Zenvodor.Desktop;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        Shell.Start(true, args);
    }
}
