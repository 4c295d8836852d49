using System.Text.Json;
using MeltaVik.Assets;
using MeltaVik.Core;
using MeltaVik.Downloads;
using MeltaVik.Localization;
using MeltaVik.Media;
using MeltaVik.Models;
using MeltaVik.Persistence;
using MeltaVik.Security;
using MeltaVik.Services;
using MeltaVik.Ui;
using MeltaVik.Updating;
using StudioManifest = MeltaVik.Models.Manifest;

namespace MeltaVik.ViewModels;

