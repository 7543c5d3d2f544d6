/*
 * Declares cancellable async calls to list, create, activate or delete custom voices and to pick a
 * preset default.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端厂商音色 API 的客户端抽象。
/// </summary>
public interface IVoiceApi
{
    Task<IReadOnlyList<CustomVoice>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>内置 TTS 音色目录（供音色和角色声音同源选择）。</summary>
    Task<VoiceCatalog> PresetsAsync(CancellationToken cancellationToken = default);

    /// <summary>把内置音色设为该租户的角色默认音色。</summary>
    Task SetPresetAsync(string voiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a name and a sample path, and returns the created voice.
    /// </summary>
    Task<CustomVoice> CreateAsync(string name, string samplePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the voice as it stands after the change.
    /// </summary>
    Task<CustomVoice> SetActiveAsync(long id, bool active, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
