using System.Text.Json.Serialization;

namespace ZenroTec.Update;

/// <summary>Подготовленное обновление для отдельного helper-процесса (установщик uses один и тот же JSON).</summary>
public sealed class PreparedUpdateInstall
{
    /// <summary><see cref="UpdateApiConstants.ViewerProduct"/> или <see cref="UpdateApiConstants.AgentProduct"/>.</summary>
    public string Product { get; set; } = "";

    /// <summary><see cref="UpdatePackageKinds.Zip"/>, <see cref="UpdatePackageKinds.Msi"/>, <see cref="UpdatePackageKinds.Deb"/> или <see cref="UpdatePackageKinds.Rpm"/>.</summary>
    public string PackageKind { get; set; } = UpdatePackageKinds.Zip;

    /// <summary>Полный путь к <c>.zip</c> viewer/agent, <c>.msi</c>, <c>.deb</c> или <c>.rpm</c>.</summary>
    public string PackagePath { get; set; } = "";

    /// <summary>Куда helper запишет результат после попытки (успех или ошибка) до перезапуска продукта.</summary>
    public string ResultPath { get; set; } = "";

    /// <summary>
    /// Version string carried with the package. This type does not parse or validate it, and like
    /// the path fields it defaults to empty.
    /// </summary>
    public string Version { get; set; } = "";

    /// <summary>Рабочий каталог загрузки (можно удалить после; для отладки оставляем).</summary>
    public string WorkDirectory { get; set; } = "";
}
