namespace ZenroTec.Protocol.Transport;

/// <summary>Kind byte of a <see cref="TcpCapacityProbe"/> envelope.</summary>
public enum TcpCapacityKind : byte
{
    /// <summary>Asks the far end to send a burst of chunks.</summary>
    Request = 1,
    /// <summary>One 16 KiB chunk of the burst.</summary>
    Response = 2,
    /// <summary>Asks the far end to move data onto the measured path.</summary>
    Select = 3,
    /// <summary>Confirms a <see cref="Select"/>.</summary>
    Accept = 4
}
