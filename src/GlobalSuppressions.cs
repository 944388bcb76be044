using System.Diagnostics.CodeAnalysis;
