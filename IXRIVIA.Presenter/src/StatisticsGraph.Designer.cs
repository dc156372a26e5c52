using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Diagnostics;
using System.Security.Permissions;

namespace IXRIVIA
{
    public partial class StatisticsGraph : Form
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.StripLine stripLine1 = new System.Windows.Forms.DataVisualization.Charting.StripLine();
            System.Windows.Forms.DataVisualization.Charting.Legend legend2 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series2 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Series series3 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Title title1 = new System.Windows.Forms.DataVisualization.Charting.Title();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend3 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series4 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Title title2 = new System.Windows.Forms.DataVisualization.Charting.Title();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea4 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend4 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Title title3 = new System.Windows.Forms.DataVisualization.Charting.Title();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea5 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend5 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Title title4 = new System.Windows.Forms.DataVisualization.Charting.Title();
            this.ChartTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.CpuUtilizationChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.systemAvailableMemoryChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.processMemoryUtilizationChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.diskUtilizationChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.ChartTableLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.CpuUtilizationChart)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.systemAvailableMemoryChart)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.processMemoryUtilizationChart)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.diskUtilizationChart)).BeginInit();
            this.SuspendLayout();
            // 
            // ChartTableLayoutPanel
            // 
            this.ChartTableLayoutPanel.ColumnCount = 1;
            this.ChartTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.ChartTableLayoutPanel.Controls.Add(this.CpuUtilizationChart, 0, 0);
            this.ChartTableLayoutPanel.Controls.Add(this.systemAvailableMemoryChart, 0, 1);
            this.ChartTableLayoutPanel.Controls.Add(this.processMemoryUtilizationChart, 0, 2);
            this.ChartTableLayoutPanel.Controls.Add(this.diskUtilizationChart, 0, 3);
            this.ChartTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.ChartTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.ChartTableLayoutPanel.Name = "ChartTableLayoutPanel";
            this.ChartTableLayoutPanel.RowCount = 4;
            this.ChartTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.ChartTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.ChartTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.ChartTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.ChartTableLayoutPanel.Size = new System.Drawing.Size(1084, 681);
            this.ChartTableLayoutPanel.TabIndex = 0;
            // 
            // CpuUtilizationChart
            // 
            chartArea2.AxisX.IsLabelAutoFit = false;
            chartArea2.AxisX.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea2.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea2.AxisX2.IsLabelAutoFit = false;
            chartArea2.AxisX2.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea2.AxisX2.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea2.AxisY.IsLabelAutoFit = false;
            chartArea2.AxisY.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea2.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            stripLine1.BorderColor = System.Drawing.Color.Black;
            stripLine1.BorderDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dash;
            stripLine1.IntervalOffset = 100D;
            stripLine1.Text = "CPU Max (100%)";
            chartArea2.AxisY.StripLines.Add(stripLine1);
            chartArea2.AxisY2.IsLabelAutoFit = false;
            chartArea2.AxisY2.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea2.AxisY2.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea2.Name = "ChartArea1";
            this.CpuUtilizationChart.ChartAreas.Add(chartArea2);
            this.CpuUtilizationChart.Dock = System.Windows.Forms.DockStyle.Fill;
            legend2.Name = "Legend1";
            legend2.TextWrapThreshold = 10;
            this.CpuUtilizationChart.Legends.Add(legend2);
            this.CpuUtilizationChart.Location = new System.Drawing.Point(3, 3);
            this.CpuUtilizationChart.Name = "CpuUtilizationChart";
            series2.ChartArea = "ChartArea1";
            series2.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Spline;
            series2.Legend = "Legend1";
            series2.Name = "System CPU Utilization";
            series2.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Time;
            series3.ChartArea = "ChartArea1";
            series3.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Spline;
            series3.Legend = "Legend1";
            series3.Name = "Queue Length (Proportional)";
            this.CpuUtilizationChart.Series.Add(series2);
            this.CpuUtilizationChart.Series.Add(series3);
            this.CpuUtilizationChart.Size = new System.Drawing.Size(1078, 164);
            this.CpuUtilizationChart.TabIndex = 0;
            this.CpuUtilizationChart.Text = "chart1";
            title1.Name = "Title1";
            title1.Text = "CPU Utilization and Queue Length (%)";
            this.CpuUtilizationChart.Titles.Add(title1);
            // 
            // systemAvailableMemoryChart
            // 
            chartArea3.AxisX.IsLabelAutoFit = false;
            chartArea3.AxisX.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea3.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea3.AxisX2.IsLabelAutoFit = false;
            chartArea3.AxisX2.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea3.AxisX2.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea3.AxisY.IsLabelAutoFit = false;
            chartArea3.AxisY.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea3.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea3.AxisY2.IsLabelAutoFit = false;
            chartArea3.AxisY2.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea3.AxisY2.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea3.Name = "ChartArea1";
            this.systemAvailableMemoryChart.ChartAreas.Add(chartArea3);
            this.systemAvailableMemoryChart.Dock = System.Windows.Forms.DockStyle.Fill;
            legend3.Name = "Legend1";
            legend3.TextWrapThreshold = 5;
            this.systemAvailableMemoryChart.Legends.Add(legend3);
            this.systemAvailableMemoryChart.Location = new System.Drawing.Point(3, 173);
            this.systemAvailableMemoryChart.Name = "systemAvailableMemoryChart";
            series4.ChartArea = "ChartArea1";
            series4.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Spline;
            series4.Legend = "Legend1";
            series4.Name = "System Available Memory";
            series4.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Time;
            this.systemAvailableMemoryChart.Series.Add(series4);
            this.systemAvailableMemoryChart.Size = new System.Drawing.Size(1078, 164);
            this.systemAvailableMemoryChart.TabIndex = 1;
            this.systemAvailableMemoryChart.Text = "chart2";
            title2.Name = "Title1";
            title2.Text = "System Available Physical Memory (MB)";
            this.systemAvailableMemoryChart.Titles.Add(title2);
            // 
            // processMemoryUtilizationChart
            // 
            chartArea4.AxisX.IsLabelAutoFit = false;
            chartArea4.AxisX.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea4.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea4.AxisX2.IsLabelAutoFit = false;
            chartArea4.AxisX2.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea4.AxisX2.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea4.AxisY.IsLabelAutoFit = false;
            chartArea4.AxisY.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea4.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea4.AxisY2.IsLabelAutoFit = false;
            chartArea4.AxisY2.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea4.AxisY2.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea4.Name = "ChartArea1";
            this.processMemoryUtilizationChart.ChartAreas.Add(chartArea4);
            this.processMemoryUtilizationChart.Dock = System.Windows.Forms.DockStyle.Fill;
            legend4.Name = "Legend1";
            this.processMemoryUtilizationChart.Legends.Add(legend4);
            this.processMemoryUtilizationChart.Location = new System.Drawing.Point(3, 343);
            this.processMemoryUtilizationChart.Name = "processMemoryUtilizationChart";
            this.processMemoryUtilizationChart.Size = new System.Drawing.Size(1078, 164);
            this.processMemoryUtilizationChart.TabIndex = 2;
            this.processMemoryUtilizationChart.Text = "chart3";
            title3.Name = "Title1";
            title3.Text = "IXRIVIA Digital Signage Per-Process Memory Utilization (MB)";
            this.processMemoryUtilizationChart.Titles.Add(title3);
            // 
            // diskUtilizationChart
            // 
            chartArea5.AxisX.IsLabelAutoFit = false;
            chartArea5.AxisX.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea5.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea5.AxisY.IsLabelAutoFit = false;
            chartArea5.AxisY.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartArea5.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea5.Name = "ChartArea1";
            this.diskUtilizationChart.ChartAreas.Add(chartArea5);
            this.diskUtilizationChart.Dock = System.Windows.Forms.DockStyle.Fill;
            legend5.Name = "Legend1";
            this.diskUtilizationChart.Legends.Add(legend5);
            this.diskUtilizationChart.Location = new System.Drawing.Point(3, 513);
            this.diskUtilizationChart.Name = "diskUtilizationChart";
            this.diskUtilizationChart.Size = new System.Drawing.Size(1078, 165);
            this.diskUtilizationChart.TabIndex = 3;
            this.diskUtilizationChart.Text = "chart1";
            title4.Name = "Title1";
            title4.Text = "Disk Utilization";
            this.diskUtilizationChart.Titles.Add(title4);
            // 
            // StatisticsGraph
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1084, 681);
            this.Controls.Add(this.ChartTableLayoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "StatisticsGraph";
            this.ShowIcon = false;
            this.Text = "StatisticsGraph";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StatisticsGraph_FormClosing);
            this.Load += new System.EventHandler(this.StatisticsGraph_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.StatisticsGraph_KeyDown);
            this.ChartTableLayoutPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.CpuUtilizationChart)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.systemAvailableMemoryChart)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.processMemoryUtilizationChart)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.diskUtilizationChart)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private SystemStats _SysStats;
        private List<ICpuUsageMeasurement> _CpuUtilizationMeasurements;
        private List<ISystemMemoryUsageMeasurement> _MemoryUtilizationMeasurements;
        private List<Dictionary<ProcessDto, IProcessMemoryUsageMeasurement>> _ProcessMemoryMeasurements;
        private List<Dictionary<string, IDiskUsageMeasurement>> _DiskUtilizationMeasurements;
        private IEnumerable<ProcessDto> _ProcessesToMonitor;
        private IEnumerable<string> _WatchProcessByName;

        // used by WndProc to hide the window when it is minimized
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MINIMIZE = 0xF020;
        
        private System.ComponentModel.IContainer components;
        private TableLayoutPanel ChartTableLayoutPanel;
        private System.Windows.Forms.DataVisualization.Charting.Chart CpuUtilizationChart;
        private System.Windows.Forms.DataVisualization.Charting.Chart systemAvailableMemoryChart;
        private System.Windows.Forms.DataVisualization.Charting.Chart processMemoryUtilizationChart;
        private System.Windows.Forms.DataVisualization.Charting.Chart diskUtilizationChart;
    }
}
