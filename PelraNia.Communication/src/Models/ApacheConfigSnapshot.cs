/*
 * An Apache settings snapshot: server root, listen port, module on/off flags and project root.
 */
namespace PelraNia.Communication.Models;

public record ApacheConfigSnapshot(
    string ServerRoot,
    int ListenPort,
    Dictionary<string, bool> Modules,
    string ProjectRoot
);
