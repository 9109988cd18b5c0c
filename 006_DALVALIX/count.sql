-- DSP-IR: pacienti expusi pe modalitate, sex si grupa de varsta intre @startDate si @endDate (30 randuri, ordinea celulelor CellsDose 1-30); prima linie nu se citeste
SELECT m.modalitate AS "Modalitate", s.sex AS "SEX", g.grupa AS "Grupa", count(DISTINCT e.pat_id) AS "Pacienti"
FROM (VALUES (1, 'IOSensor'), (2, 'Panoramic'), (3, 'CBCT')) m(nr, modalitate)
CROSS JOIN (VALUES (1, 'M'), (2, 'F')) s(nr, sex)
CROSS JOIN (VALUES (1, '0-1', 0, 1), (2, '1-5', 1, 5), (3, '5-10', 5, 10), (4, '10-15', 10, 15), (5, '>15', 15, 999)) g(nr, grupa, de_la, pana_la)
LEFT JOIN (exposure e JOIN patient p ON p.pat_id = e.pat_id)
  ON e.modality = m.modalitate AND p.pat_gender = s.sex AND e.exp_date::date BETWEEN @startDate AND @endDate
  AND date_part('year', age(e.exp_date, p.pat_birth_date)) >= g.de_la AND date_part('year', age(e.exp_date, p.pat_birth_date)) < g.pana_la
GROUP BY m.nr, m.modalitate, s.nr, s.sex, g.nr, g.grupa
ORDER BY m.nr, s.nr, g.nr
