using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalriRia.Services;

/// <summary>Как нарисовать иконку: файл ассета, фон и цвет; размер — сторона квадрата.</summary>
public sealed record ServiceCheckIconLook(string Asset, string Background, string Tint, double Size);
