namespace DraveVel.App.Api;

/// <summary>ПК сессии: имя, зона и сетевой адрес (хост и порт).</summary>
public sealed record SessionPc(string Name, string Zone, string Host, int Port);
