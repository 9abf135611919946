/*
 * Enumerates session launch modes and where remote session audio plays.
 */
namespace ZenroTec.ConnectionFile;

public enum RdpLaunchMode { Desktop, RemoteApp }
public enum RdpAudioPlaybackMode { PlayOnLocalComputer, PlayOnRemoteComputer, DoNotPlay }
