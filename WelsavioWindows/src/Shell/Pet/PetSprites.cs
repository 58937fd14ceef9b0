/*
 * Loads the bundled sprite sheet once, checks that its pixel size gives a usable row count, and
 * cuts out single frames on request. Each cropped cell is cached, so asking for the same frame
 * again returns the same frozen image.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welsavio.Core.Pet;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>
/// The sprite sheet, sliced into the frames the animator asks for.
/// </summary>
sealed class PetSprites
{
  readonly BitmapSource _sheet;
  /// <summary>
  /// Filled lazily by Cell, keyed by the cell's row-major index.
  /// </summary>
  readonly Dictionary<int, ImageSource> _cells = new();

  PetSprites(BitmapSource sheet, int rows)
  {
    _sheet = sheet;
    Rows = rows;
  }

  public int Rows { get; }
  public bool HasGaze => PetSheet.HasGaze(Rows);
  public bool HasListening => PetSheet.HasListening(Rows);

  public static PetSprites? Bundled()
  {
    try
    {
      var image = new BitmapImage();
      image.BeginInit();
      image.UriSource = new Uri("pack://application:,,,/Assets/pet-spritesheet.png");
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.EndInit();
      image.Freeze();
      // A null row count means the image size does not fit a pet sheet, so the pet gets no
      // sprites.
      if (PetSheet.RowsFor(image.PixelWidth, image.PixelHeight) is not { } rows)
      {
        Platform.Log.Warn($"desktop pet: sprite sheet is {image.PixelWidth}x{image.PixelHeight}, not a pet sheet; not showing");
        return null;
      }
      return new PetSprites(image, rows);
    }
    catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException)
    {
      Platform.Log.Error("desktop pet: sprite sheet missing", e);
      return null;
    }
  }

  public ImageSource? Cell(PetFrame frame)
  {
    // A frame outside the sheet yields null instead of a crop that would fail.
    if (frame.Row >= Rows || frame.Column >= PetSheet.Columns) return null;
    // Row-major index: with 8 columns, row 2 column 3 gives key 19.
    var key = frame.Row * PetSheet.Columns + frame.Column;
    if (_cells.TryGetValue(key, out var cached)) return cached;
    // The crop's origin is the column times the cell width, and the row times the cell height.
    var cell = new CroppedBitmap(_sheet, new Int32Rect(
      frame.Column * PetSheet.CellWidth, frame.Row * PetSheet.CellHeight,
      PetSheet.CellWidth, PetSheet.CellHeight));
    cell.Freeze();
    _cells[key] = cell;
    return cell;
  }
}
