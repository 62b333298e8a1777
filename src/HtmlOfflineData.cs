/*
 * Writes an offline HTML data browser into an html_preview folder under the plugin data storage
 * path. CreateHTMLReport holds a lock while it creates the folder and copies the page, scripts and
 * stylesheet from embedded resources, copying each only when absent. It then always rewrites
 * xmldata1.js from the current tile layers. That file holds one XML tileset element per tile layer
 * inside a JavaScript comment, which a function returns as text. Errors are logged rather than
 * thrown.
 */
using Rendario.Applications.Perseus.Plugin.SEM.Datastructures;
using Plugin.SEM.Model.Project;
using Maps.Common.Extensions;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class HtmlOfflineData
    {
        private readonly ISemProjectHelper projectHelper;
        private readonly DataStorageSettings datastorage;

        /// <summary>
        /// Serializes report generation within one instance; separate instances writing the same
        /// storage path do not share this lock.
        /// </summary>
        private object lockHTMLFile = new object();

        public HtmlOfflineData(ISemProjectHelper projectHelper, DataStorageSettings datastorage)
        {
            this.projectHelper = projectHelper;
            this.datastorage = datastorage;
        }

        public void RefreshHTMLOfflineData()
        {
            CreateHTMLReport();
        }

        /// <summary>
        /// Returns the page path without checking that it exists; RefreshHTMLOfflineData creates
        /// it.
        /// </summary>
        public string GetPathForHTMLDataBrowser()
        {
            return Path.Combine(GetDirectoryPathForHTMLReport(), "data_browser.html");
        }

        private string GetDirectoryPathForHTMLReport()
        {
            return Path.Combine(datastorage.PluginDataStoragePath, "html_preview");
        }

        private void CreateHTMLReport()
        {
            try
            {
                lock (lockHTMLFile)
                {
                    var pathForHTMLReport = GetDirectoryPathForHTMLReport();

                    if (!Directory.Exists(pathForHTMLReport))
                    {
                        DirUtils.CreateDirectoryRecursively(pathForHTMLReport);
                    }

                    CreateHTMLFilesFromResources(pathForHTMLReport);

                    RegenerateDataForHTMLReport(pathForHTMLReport);

                }
            }
            catch (Exception e)
            {
                // Any exception, such as an IO failure, is logged and swallowed, so the caller of
                // RefreshHTMLOfflineData sees no error.
                Log.Error(this, "CreateHTMLReport", e, "CreateHTMLReport");
            }
        }

        private void CreateHTMLFilesFromResources(string pathForHTMLReport)
        {
            //Below we copy the stuff that is embedded in assembly resources
            string destinationFilenameWithPath = Path.Combine(pathForHTMLReport, "data_browser.html");
            // Existing files are kept as they are, so newer embedded resources never replace files
            // already on disk.
            if (!File.Exists(destinationFilenameWithPath))
            {
                File.WriteAllText(destinationFilenameWithPath, Resource1.index_styled);
            }

            var destinationDirectory = Path.Combine(pathForHTMLReport, "js");
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            destinationFilenameWithPath = Path.Combine(destinationDirectory, "a.js");
            if (!File.Exists(destinationFilenameWithPath))
            {
                File.WriteAllText(destinationFilenameWithPath, Resource1.a);
            }

            destinationFilenameWithPath = Path.Combine(destinationDirectory, "jquery.min.js");
            if (!File.Exists(destinationFilenameWithPath))
            {
                File.WriteAllText(destinationFilenameWithPath, Resource1.jquery_min);
            }

            destinationFilenameWithPath = Path.Combine(destinationDirectory, "styles.css");
            if (!File.Exists(destinationFilenameWithPath))
            {
                File.WriteAllText(destinationFilenameWithPath, Resource1.styles);
            }
        }


        private void RegenerateDataForHTMLReport(string pathForHTMLReport)
        {
            var xmlDataPath = Path.Combine(pathForHTMLReport, "xmldata1.js");

            StringBuilder sbData = new StringBuilder();

            sbData.AppendLine(@"function get_xmldata1(){var x=function(){/*xmldata");

            sbData.AppendLine("");
            sbData.AppendLine("<root>");
            // Appends one tileset element per layer, in the order GetAllTileLayers returns them.
            foreach (var tl in projectHelper.GetAllTileLayers())
            {
                sbData.Append(GenerateXMLForHTMLReport(tl));
            }
            sbData.AppendLine("</root>");
            sbData.AppendLine("");

            sbData.AppendLine(@"xmldata*/}.toString().slice(21,-10); return x;}");


            File.WriteAllText(xmlDataPath, sbData.ToString());
        }

        /// <summary>
        /// Divides the number of distinct plane depths by the level count using integer division,
        /// with a count of zero or less treated as 1. Example: 9 distinct depths and 3 levels give
        /// 3.
        /// </summary>
        private int GetNumberOfPhysicalCuts(ITileLayer tileLayer, int energyLevelsCount)
        {
            var uniqueDepths = new HashSet<Rendario.Applications.Perseus.Base.Types.Length>();

            tileLayer.PlaneInfos.Values.ToList().ForEach(p =>
               {
                   uniqueDepths.Add(p.PlaneDepth.ToBaseType());
               }
            );

            if (energyLevelsCount <= 0)
            {
                energyLevelsCount = 1;
            }

            return (uniqueDepths.Count / energyLevelsCount);
        }

        /// <summary>
        /// Turns the lowest and highest plane indices into cut indices by integer division by the
        /// level count. Example: indices 2 to 11 with 3 levels give 0 and 3.
        /// </summary>
        private void GetMinMaxIndexOfPhysicalCuts(ITileLayer tileLayer, int energyLevelsCount, out int minCuttingPlane, out int maxCuttingPlane)
        {
            var indexes = tileLayer.PlaneInfos.Keys.ToList();
            indexes.Sort();

            if (energyLevelsCount <= 0)
            {
                energyLevelsCount = 1;
            }

            minCuttingPlane = 0;
            // With no planes, a minimum of 0 and maximum of -1 mark an empty range.
            maxCuttingPlane = -1;

            if (indexes.Count > 0)
            {
                minCuttingPlane = indexes.First() / energyLevelsCount;
                maxCuttingPlane = indexes.Last() / energyLevelsCount;
            }
        }

        /// <summary>
        /// Values are scaled for the page: field widths and optical spacing by 1e6, position by
        /// 1e3, level depths by 1e9, overlaps to percent and rotation to degrees.
        /// </summary>
        public string GenerateXMLForHTMLReport(ITileLayer tileLayer)
        {
            var parameters = projectHelper.GetTilesetParameters(tileLayer);

            var sb = new StringBuilder();

            // The name is escaped for the XML, and its stars too, as the XML stands in a script comment.
            sb.AppendLine(string.Format("<tileset name='{0}' id='{1}'>", System.Security.SecurityElement.Escape(tileLayer.DisplayName).Replace("*", "&#42;"), tileLayer.Guid));
            sb.AppendLine(string.Format("  <settings nx='{0}' ny='{1}' overlapx='{2}' overlapy='{3}' tilehfv='{4}' tilevfv='{5}'/>", tileLayer.Columns, tileLayer.Rows, 100.0 * tileLayer.HorizontalOverlap, 100.0 * tileLayer.VerticalOverlap, 1e6 * tileLayer.TileHfw.Meters, 1e6 * tileLayer.TileVfw.Meters));
            sb.AppendLine(string.Format("  <resolution width='{0}' height='{1}' bits='{2}'/>", tileLayer.TilePixelWidth, tileLayer.TilePixelHeight, tileLayer.PixelFormat.BitsPerPixel));

            sb.AppendLine(string.Format("  <reduced_area used='{0}' x1='{1}' y1='{2}' x2='{3}' y2='{4}'/>", parameters.ReducedAreaParameters.IsUsed, parameters.ReducedAreaParameters.Location.Left, parameters.ReducedAreaParameters.Location.Top, parameters.ReducedAreaParameters.Location.Right, parameters.ReducedAreaParameters.Location.Bottom));

            sb.AppendLine(string.Format("  <position x='{0}' y='{1}' scanrotation='{2}'/>", 1e3 * tileLayer.Origin.X!.Value.Meters, 1e3 * tileLayer.Origin.Y!.Value.Meters, tileLayer.ScanRotation.ToBaseType().Degrees));

            sb.AppendLine(string.Format("  <energystack spacing='{0}' ref='{1}' >", 1e6 * parameters.MeaSettings.OpticalSpacing, parameters.MeaSettings.ReferenceEnergyIndex));

            var energyLevelsCount = parameters.MeaSettings.NumberOfUsedEnergyLevels;
            GetMinMaxIndexOfPhysicalCuts(tileLayer, energyLevelsCount, out var minCuttingPlane, out var maxCuttingPlane);
            // Reads the first NumberOfUsedEnergyLevels entries of UsedEnergyLevels by position,
            // and the position becomes the level id.
            for (var i = 0; i < energyLevelsCount; i++)
            {
                ISemMeaEnergyLevel energyLevel = parameters.MeaSettings.UsedEnergyLevels.ElementAt(i);

                sb.AppendLine(string.Format("    <energylevel id='{0}' depth='{1}' value='{2}' />", i, energyLevel.Depth.RawValue * 1e9, energyLevel.BeamHighVoltage.RawValue));
            }

            sb.AppendLine("  </energystack>");

            // Cut indices are written 1-based, so a layer with no planes yields min 1 and max 0.
            sb.AppendLine(string.Format("  <planes min='{0}' max='{1}' >", minCuttingPlane + 1, maxCuttingPlane + 1));

            sb.AppendLine("  </planes>");


            sb.AppendLine("</tileset>");
            sb.AppendLine("");


            return sb.ToString();
        }
    }
}
