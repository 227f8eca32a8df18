CREATE TABLE Customers (id INTEGER PRIMARY KEY, name nvarchar(50), city nvarchar(50), visits int)
GO
INSERT INTO Customers (name, city, visits) VALUES ('Asha K', 'Jaipur', 3), ('Ravi M', 'Kota', 1), ('Meera S', 'Jaipur', 5)
GO
CREATE PROCEDURE CustomersIn @city nvarchar(50) AS SELECT name, visits FROM Customers WHERE city = @city ORDER BY name
