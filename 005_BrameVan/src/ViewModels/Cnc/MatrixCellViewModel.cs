/*
 * Exposes one matrix cell for binding: every value is read from the cell it was built with, and
 * only the selection flag is held and changed here.
 */
using Prism.Mvvm;
using BrameVan.Models;

namespace BrameVan.ViewModels.Cnc
{
    /// <summary>
    /// 矩阵中的一个单元格 | One cell of the matrix
    /// </summary>
    public class MatrixCellViewModel : BindableBase
    {
        private bool _isSelected;

        public MatrixCellViewModel(MatrixCell cell) => Cell = cell;

        public MatrixCell Cell { get; }
        public int Row => Cell.Row;
        public int Column => Cell.Column;
        public double X => Cell.X;
        public double Y => Cell.Y;
        public bool IsEnabled => Cell.IsEnabled;
        public MatrixCellStatus Status => Cell.Status;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
