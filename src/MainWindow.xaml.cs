using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace PhotoCollector
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		#region Fields
		Collector collector;
		PhotoCollector.Plugins.Plugin currentPlugin;
		List<Control> pluginFormControls;
		string savePath;
		#endregion
		#region Properties
		public ObservableCollection<string> PluginsList { get; set; }
		public string SavePath
		{
		  get { return savePath; }
		  set { savePath = value; PropertyChangedNotify("SavePath"); }
		}
		#endregion

		#region Event
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region Constructor
		public MainWindow()
		{
			InitializeComponent();
			pluginFormControls = new List<Control>();
			PluginsList = new ObservableCollection<string>();
			
			// DataContext is the window itself, so the XAML bindings to SavePath and PluginsList
			// resolve against these properties; it must be set before SavePath is assigned for the
			// first notification to reach the TextBox binding.
			this.DataContext = this; // Для привязки свойств SavePath и PluginsList
			SavePath = Environment.CurrentDirectory; // Путь сохранения по умолчанию - в папку с программой.
			
			collector = new Collector();
			
			InitEventHandlers();
			LoadPluginsList();
		}
		#endregion

		#region Private Methods
		void LoadPluginsList(bool rescan = false)
		{
			if (rescan)
			{
				collector.ScanForPlugins();
			}
			
			PluginsList.Clear();
			PluginsList.AddRange(collector.PluginsList);
			
			if (!PluginsList.Any())
			{
				startCollectingButton.Visibility = Visibility.Hidden;
				browseCanvas.Visibility = Visibility.Hidden;
			}
			else
			{
				startCollectingButton.Visibility = Visibility.Visible;
				browseCanvas.Visibility = Visibility.Visible;
			}
			
			// Setting index 0 raises SelectionChanged, which loads the plugin and builds its form;
			// with an empty list the index becomes -1 and the handler skips loading.
			pluginsComboBox.SelectedIndex = 0; // Вызывается событие OnPluginsComboBoxSelectionChanged -> LoadPluginForm()
		}


		void InitEventHandlers()
		{
			// Прогресс обработки ссылок
			collector.CollectingProgress += (i, s) =>
			{
				totalProgressBar.Value = i;
				totalProgressLabel.Text = s;
			};
			// Прогресс скачивания файлов
			collector.DownloadingProgress += (i, s) =>
			{
				downloadProgressBar.Value = i;
				downloadProgressLabel.Text = s;
			};
			// Завершилась обработка, показать стартовую форму
			collector.CollectingFinished += () =>
			{
				ToggleForm(true);
			};
			// Обработка отменена, показать стартовую форму
			collector.CollectingCancelled += () =>
			{
				ToggleForm(true);
			};
			// Произошла ошибка при обработке, показать сообщение и показать стартовую форму
			collector.CollectingError += (ex) =>
			{
				ErrorHandling(ex);
				// Cancelling here stops any work still running after a failure, so the start form
				// is never shown while downloads continue.
				collector.CancelCollecting(); // На случай если произошла ошибка втечении обработки, чтобы закрыть все процессы

				ToggleForm(true);
			};
		}


		private void PropertyChangedNotify(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}


		private void LoadPluginForm()
		{
			canvas.Children.Clear(); // Очищаем canvas
			pluginFormControls.Clear();
			
			foreach (var p in currentPlugin.Parameters)
			{
				// Создание подписи
				var label = new Label();
				// Controls are added in Parameters order, and the start handler reads them back in
				// that same order, so the values line up with the plugin's parameters by position.
				label.Content = p.Name + ":";
				label.Margin = new Thickness(0, 6, 0, 6);
				canvas.Children.Add(label);

				switch (p.Type)
				{
					// Если категория - ссылка, добавляем TextBox
					case PhotoCollector.Plugins.ParameterType.String:
						var box = new TextBox();
						box.Margin = new Thickness(6);
						box.Width = 150;
						canvas.Children.Add(box);
						pluginFormControls.Add(box);
						break;

					// Если категория - словарь, добавляем ComboBox
					case PhotoCollector.Plugins.ParameterType.Dictionary:
						var combo = new ComboBox();
						combo.Margin = new Thickness(6);
						combo.Width = 150;
						combo.Items.AddRange(p.Dictionary);
						combo.SelectedIndex = 0;
						canvas.Children.Add(combo);
						pluginFormControls.Add(combo);
						break;
				}
			}
		}


		void ToggleForm(bool isOn)
		{
			// isOn == true <--> Стартовая форма
			// isOn == false <--> Форма прогресса обработки
			if (isOn)
			{
				controlsCanvas.Visibility = System.Windows.Visibility.Visible;
				startCollectingButton.Visibility = Visibility.Visible;
				cancelCollectingButton.Visibility = Visibility.Hidden;
				progressCanvas.Visibility = Visibility.Hidden;
			}
			else
			{
				// Progress is reset before the form is shown so a new run never starts from the
				// previous run's values.
				totalProgressBar.Value = 0;
				totalProgressLabel.Text = "Stage 0/3.";
				downloadProgressBar.Value = 0;
				downloadProgressLabel.Text = "...";

				controlsCanvas.Visibility = System.Windows.Visibility.Hidden;
				startCollectingButton.Visibility = Visibility.Hidden;
				cancelCollectingButton.Visibility = Visibility.Visible;
				progressCanvas.Visibility = Visibility.Visible;
			}
		}


		void ErrorHandling(Exception ex)
		{
			// Task failures arrive wrapped in AggregateException; only the first inner exception
			// is inspected, so further inner errors are not reported.
			if (ex is AggregateException)
			{
				ex = ex.InnerException;
			}
			
			if (ex is FileFormatException) // Ошибка при парсинге файла плагина
			{
				MessageBox.Show("Can't load plugin.", "Plugin error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
			}
			else if (ex is EmptyResultException) // Не были найдены ссылки по заданным условиям
			{
				MessageBox.Show("No links found. Maybe invalid plugin.", "Plugin error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
			}
			else if (ex is BadLinksException)
			{
				MessageBox.Show("Bad links parsed. Maybe invalid plugin.", "Plugin error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
			}
			else if (ex is WebException) // Ошибка при обработке web-запроса
			{
				var webException = ex as WebException;
				if (webException.Status == WebExceptionStatus.ProtocolError) // Если ошибка protocol
				{
					// A ProtocolError carries the server's HTTP response, whose status code is
					// shown both as a name and as a number, e.g. "NotFound" and 404.
					var response = webException.Response as HttpWebResponse;
					MessageBox.Show(string.Format("HTTP error: {0}. Code: {1}", response.StatusCode.ToString(),
											 (int)response.StatusCode), "Connection error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				}
				else
				{
					MessageBox.Show(string.Format("Connection error: {0}", webException.Message), "Connection error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				}
			}
			else if (ex is IOException) // Ошибка при чтении или записи файла
			{
				MessageBox.Show("I/O error occured.", "I/O error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
			}
			else // Что-то странное
			{
				MessageBox.Show("Unknown error occured.", "Unknown error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
			}	
		}
		#endregion

		#region Event Handlees

		// старт сбора фотографий
		void OnStartCollectingButtonClick(object sender, RoutedEventArgs e)
		{
		  // Получить текст из controls
		  var parameters = new List<string>();
		  // pluginFormControls:
		  //      TextBox     в случае, если тип параметра - ссылка
		  //      ComboBox    в случае, если тип параметра - содержимое словаря
		  foreach (var c in pluginFormControls)
		  {
			// TextBox     в случае, если тип параметра - ссылка
			if (c is TextBox)
			{
			  parameters.Add((c as TextBox).Text);
			}
			// ComboBox    в случае, если тип параметра - содержимое словаря
			else if (c is ComboBox)
			{
			  // SelectedItem is never null here because every dictionary ComboBox is built with
			  // SelectedIndex 0; an empty dictionary would leave it null and throw.
			  parameters.Add((c as ComboBox).SelectedItem.ToString());
			}
		  }

		  // A single empty field blocks the start; a dictionary entry that is an empty string also
		  // counts as unfilled.
		  if (parameters.Any(s => string.IsNullOrEmpty(s)))
		  {
			// Один из параметров пуст, сообщение
			MessageBox.Show("Fill all fields before start.", "Info", MessageBoxButton.OK,
							MessageBoxImage.Exclamation);
		  }
		  else
		  {
			ToggleForm(false); // переключаем в режим отображения прогресса

			try
			{
				  // Only failures thrown while the call is starting are caught here; errors during
				  // the run come back through CollectingError.
				  collector.CollectImagesAsync(currentPlugin.Name, SavePath, parameters.ToArray());
			}
			catch (Exception ex)
			{
				  ErrorHandling(ex);
				  ToggleForm(true);
			}
		  }
		}

		
		void OnPluginsComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (pluginsComboBox.SelectedIndex >= 0)
			{
				try
				{
					 // The indexer parses the plugin file on first access, so a broken file fails
					 // here and the previous plugin's form stays on screen.
					 currentPlugin = collector[pluginsComboBox.SelectedIndex];
				}
				catch (Exception ex) // Если ошибка при чтении файла плагина
				{
					ErrorHandling(ex);
					return;
				}

				LoadPluginForm(); // Заполнить форму полями ввода
			}
		}
		
		
		void OnBrowsePathButtonClick(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				SavePath = dlg.SelectedPath;
			}
		}

		// отмена сбора фотографий
		void OnCancelCollectingButtonClick(object sender, RoutedEventArgs e)
		{
			collector.CancelCollecting();
		}
		
		// закрытие формы
		void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Disposing the collector on close releases whatever it holds even if a run is still
			// in progress.
			collector.Dispose();
		}
		

		void OnRescanButtonClick(object sender, RoutedEventArgs e)
		{
			LoadPluginsList(true);
		}
		#endregion

	}
}
